/*
 * Edits a schedule condition by loading the schedule list once, then rendering a schedule dropdown
 * and an active/inactive select that write straight into Node. It shows a warning when no schedule
 * is chosen or when the chosen id is not in the loaded list. Each edit sets the node field first
 * and then returns the inherited Changed() task. The trailing EditorApply component receives
 * AutoCommit, ReadOnly and Commit as its apply callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class ScheduleEditor : RuleNodeEditorBase<ScheduleCondition>
{
    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>
    /// Id/name pairs copied from the lookup; this stays empty until OnInitializedAsync has finished
    /// awaiting it.
    /// </summary>
    private List<(int Id, string Name)> _schedules = [];
    /// <summary>
    /// Set only after the lookup returns, so the first render, where _schedules is still empty,
    /// neither claims there are no schedules nor marks a chosen schedule as deleted.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Bridges the boolean MustBeActive to the select's option values; any string other than
    /// "active", including "inactive", sets it to false.
    /// </summary>
    private string Mode
    {
        get => Node.MustBeActive ? "active" : "inactive";
        set => Node.MustBeActive = value == "active";
    }

    protected override async Task OnInitializedAsync()
    {
        // Because this awaits, Blazor renders once with an empty list and renders again when the
        // task completes.
        var all = await Lookups.SchedulesAsync();
        _schedules = all.Select(s => (s.Id, s.Name)).ToList();
        _loaded = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddComponentParameter(1, "Id", Uid + "-s");
        builder.AddComponentParameter(2, "Label", "Schedule");
        builder.AddComponentParameter(3, "Items", (IEnumerable<(int, string)>)_schedules);
        builder.AddComponentParameter(4, "AnyLabel", "— choose a schedule —");
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(6, "Value", Node.ScheduleId);
        // A cleared choice arrives as null and leaves ScheduleId without a value, which brings up
        // the "choose a schedule" warning on the next render.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v =>
        {
            Node.ScheduleId = v;
            return Changed();
        }));
        builder.AddComponentParameter(8, "Help",
            _loaded && _schedules.Count == 0 ? "No schedules defined yet. Create them on the Schedules page." : null);
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.OpenElement(12, "label");
        builder.AddAttribute(13, "class", "field-label");
        builder.AddAttribute(14, "for", Uid + "-m");
        builder.AddContent(15, "The schedule must be");
        builder.CloseElement();
        builder.OpenElement(17, "select");
        builder.AddAttribute(18, "id", Uid + "-m");
        builder.AddAttribute(19, "class", "field-input");
        builder.AddAttribute(20, "disabled", ReadOnly);
        builder.AddAttribute(21, "value", BindConverter.FormatValue(Mode));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Mode = value;
            return Changed();
        }, Mode));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(23, "option");
        builder.AddAttribute(24, "value", "active");
        builder.AddContent(25, "Active");
        builder.CloseElement();
        builder.OpenElement(27, "option");
        builder.AddAttribute(28, "value", "inactive");
        builder.AddContent(29, "Not active");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Example: ScheduleId 7 with a loaded list of ids 3 and 5 makes All(...) true and shows
        // the "no longer exists" warning; before loading, _loaded is false and neither branch
        // fires for a set id.
        if (!Node.ScheduleId.HasValue)
            builder.AddMarkupContent(30, "<div class=\"field-error mb-3\" role=\"alert\">Choose a schedule; the condition never matches without one.</div>");
        else if (_loaded && _schedules.All(s => s.Id != Node.ScheduleId))
            builder.AddMarkupContent(31, "<div class=\"field-error mb-3\" role=\"alert\">This schedule no longer exists; the condition never matches. Choose another.</div>");

        builder.OpenComponent<EditorApply>(32);
        builder.AddComponentParameter(33, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(34, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(35, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
