/*
 * Edits a geofence condition node by loading the selectable geofences and persons once, then
 * rendering two IdSelect pickers, an inside/outside select and an EditorApply footer. Every edit
 * writes straight into Node and then awaits Changed, while Commit is handed only to EditorApply as
 * its OnApply callback. Both lookup lists stay empty until OnInitializedAsync has finished, so a
 * render before then offers only the placeholder options.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class GeofenceEditor : RuleNodeEditorBase<GeofenceCondition>
{
    /// <summary>
    /// Id/name pairs in the shape IdSelect takes for its Items; each list is replaced as a whole
    /// once its lookup completes.
    /// </summary>
    private List<(int Id, string Name)> _fences = new();
    private List<(int Id, string Name)> _persons = new();

    [Inject] private RuleEditorLookups Lookups { get; set; } = null!;

    /// <summary>
    /// Runs the geofence lookup, then the person lookup, one after the other. Each result is
    /// projected to id/name pairs, so IdSelect never sees the lookup types.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var fences = await Lookups.GeofencesAsync();
        _fences = fences.Select(g => (g.Id, g.Name)).ToList();

        var persons = await Lookups.PersonsAsync();
        _persons = persons.Select(p => (p.Id, p.Name)).ToList();
    }

    /// <summary>
    /// Bridges the boolean MustBeInside to the string values of the select's options. True gives
    /// "inside", and any incoming text other than exactly "inside", such as "outside", sets it to
    /// false.
    /// </summary>
    private string Placement
    {
        get => Node.MustBeInside ? "inside" : "outside";
        set => Node.MustBeInside = value == "inside";
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<IdSelect>(0);
        builder.AddComponentParameter(1, "Id", Uid + "-g");
        builder.AddComponentParameter(2, "Label", "Geofence");
        builder.AddComponentParameter(3, "Items", _fences);
        builder.AddComponentParameter(4, "AnyLabel", "— choose a geofence —");
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(6, "Value", Node.GeofenceId);
        // Choosing the empty placeholder arrives as null and clears GeofenceId, which brings up
        // the alert further down.
        builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int?>(this, v =>
        {
            Node.GeofenceId = v;
            return Changed();
        }));
        // The hint appears only while the list is empty; passing null lets IdSelect skip its help
        // block.
        builder.AddComponentParameter(8, "Help",
            _fences.Count == 0 ? "No geofences defined yet. Create them under a place's settings." : null);
        builder.CloseComponent();

        builder.OpenComponent<IdSelect>(9);
        builder.AddComponentParameter(10, "Id", Uid + "-p");
        builder.AddComponentParameter(11, "Label", "Person");
        builder.AddComponentParameter(12, "Items", _persons);
        builder.AddComponentParameter(13, "AnyLabel", "The person who triggered the rule");
        builder.AddComponentParameter(14, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(15, "Value", Node.PersonId);
        // A null PersonId is what the placeholder option stands for, which is labelled as the
        // person who triggered the rule.
        builder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<int?>(this, v =>
        {
            Node.PersonId = v;
            return Changed();
        }));
        builder.CloseComponent();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mb-3");
        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "field-label");
        builder.AddAttribute(21, "for", Uid + "-io");
        builder.AddContent(22, "Must be");
        builder.CloseElement();
        builder.OpenElement(23, "select");
        builder.AddAttribute(24, "id", Uid + "-io");
        builder.AddAttribute(25, "class", "field-input");
        builder.AddAttribute(26, "disabled", ReadOnly);
        builder.AddAttribute(27, "value", Placement);
        builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Placement = value;
            await Changed();
        }, Placement));
        // Tells the renderer that the onchange handler updates value, the same pairing @bind
        // produces, so the next diff treats the browser's selection as current.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "inside");
        builder.AddContent(31, "Inside the geofence");
        builder.CloseElement();
        builder.OpenElement(32, "option");
        builder.AddAttribute(33, "value", "outside");
        builder.AddContent(34, "Outside the geofence");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Checked on each render, so the alert disappears as soon as a geofence is picked and
        // comes back if the placeholder is chosen again.
        if (!Node.GeofenceId.HasValue)
        {
            builder.AddMarkupContent(35,
                "<div class=\"field-error mb-3\" role=\"alert\">Choose a geofence; the condition never matches without one.</div>");
        }

        builder.OpenComponent<EditorApply>(36);
        builder.AddComponentParameter(37, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(38, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(39, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
