/*
 * Renders one rule action as a chip whose header button raises OnToggle, showing the action type's
 * icon and label from RuleCatalog and a summary from RuleText.Describe. The host owns Expanded,
 * ReadOnly and list membership. The chip only reports toggle, remove and change through its
 * callbacks. The When picker writes into the Action object itself before OnChanged is raised. The
 * embedded RuleNodeEditorHost receives the same Action and the host's OnChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Components.Shared.RuleNodeEditors;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleForm;

// Display+edit chip for one action row, the sibling of ConditionChip: icon, label and
// summary, a "When this action runs" picker where the action type allows one, a remove
// button unless read-only, and the inline editor while expanded.
public partial class ActionChip : ComponentBase
{
    [Parameter, EditorRequired] public RuleActionItem Action { get; set; }
    /// Display names used to describe the action, built by the host page.
    [Parameter] public RuleNames Names { get; set; }
    [Parameter] public bool Expanded { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public EventCallback OnToggle { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// The catalog lookup runs again on every read, so a change to Action.ActionType shows a new
    /// icon and label on the next render with no cached state.
    /// </summary>
    private RuleNodeDef Def => RuleCatalog.For(Action.ActionType);

    /// The When picker's bind target. Assigning the action type's default clears the override
    /// (stores null); anything else stores the explicit value.
    private ActionWhen When
    {
        get => Action.EffectiveWhen;
        // Example: if ActionWhenDefaults.For gives D for this type, choosing D stores null and
        // leaves EffectiveWhen to supply the value, while choosing any other value E stores E.
        set => Action.When = value != ActionWhenDefaults.For(Action.ActionType) ? value : null;
    }

    // Stable per-chip ids: aria-controls / label-for references must never collapse to ""
    // as chips insert and remove above them.
    private readonly string _bodyId = $"ar-{Guid.NewGuid():N}";
    private readonly string _whenId = $"aw-{Guid.NewGuid():N}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule-row " + (Expanded ? "expanded" : ""));

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "rule-chip");
        builder.AddAttribute(5, "aria-expanded", Expanded ? "true" : "false");
        builder.AddAttribute(6, "aria-controls", _bodyId);
        // The whole chip header is one button, so a click on the icon, label or summary only
        // raises OnToggle and leaves the expand state to the host.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggle.InvokeAsync()));

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "rule-chip-icon rule-chip-icon-action");
        builder.OpenElement(10, "i");
        builder.AddAttribute(11, "class", "bi " + Def.Icon);
        builder.AddAttribute(12, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, " ");

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "rule-chip-text");
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "rule-chip-kind");
        builder.AddContent(18, Def.Label);
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");
        builder.OpenElement(20, "span");
        builder.AddAttribute(21, "class", "rule-chip-summary");
        builder.AddContent(22, RuleText.Describe(Action, Names));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, " ");

        builder.OpenElement(24, "i");
        builder.AddAttribute(25, "class", "bi " + (Expanded ? "bi-chevron-up" : "bi-chevron-down") + " rule-chip-caret");
        builder.AddAttribute(26, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();

        // Action types for which ActionWhenDefaults.Applies is false get no When picker, so their
        // When is never changed here.
        if (ActionWhenDefaults.Applies(Action.ActionType))
        {
            builder.OpenElement(27, "label");
            builder.AddAttribute(28, "class", "visually-hidden");
            builder.AddAttribute(29, "for", _whenId);
            builder.AddContent(30, "When this action runs");
            builder.CloseElement();
            builder.AddMarkupContent(31, " ");

            builder.OpenElement(32, "select");
            builder.AddAttribute(33, "id", _whenId);
            builder.AddAttribute(34, "class", "field-input rule-when");
            builder.AddAttribute(35, "disabled", ReadOnly);
            builder.AddAttribute(36, "title", "When this action runs");
            // BindConverter formats the current effective When as text, and that text must match
            // one option's value below for the option to show as selected.
            builder.AddAttribute(37, "value", BindConverter.FormatValue(When));
            // The binder converts the chosen option's text back to ActionWhen and assigns it
            // through the When setter, which may store null. Only after that does it notify the
            // host.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder<ActionWhen>(this, value =>
            {
                When = value;
                return OnChanged.InvokeAsync();
            }, When));
            // This marks the value attribute as updated by the onchange handler, so the renderer
            // keeps the browser's selection and its own render tree in agreement.
            builder.SetUpdatesAttributeName("value");

            // Every ActionWhen member is offered. Each option reuses sequence numbers 39 to 41,
            // which the renderer accepts for repeated content in a loop.
            foreach (var when in Enum.GetValues<ActionWhen>())
            {
                builder.OpenElement(39, "option");
                builder.AddAttribute(40, "value", when);
                builder.AddContent(41, ActionWhenDefaults.Label(when));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Read-only chips omit the remove button entirely, while the When select above stays
        // visible but disabled.
        if (!ReadOnly)
        {
            builder.OpenComponent<IconButton>(42);
            builder.AddComponentParameter(43, "Icon", "bi-x-lg");
            builder.AddComponentParameter(44, "Label", "Remove " + Def.Label);
            builder.AddComponentParameter(45, "Plain", true);
            builder.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync()));
            builder.CloseComponent();
        }

        // The editor body exists only while expanded, so collapsing removes the RuleNodeEditorHost
        // component along with any state it held.
        if (Expanded)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "rule-row-body");
            builder.AddAttribute(49, "id", _bodyId);
            builder.OpenComponent<RuleNodeEditorHost>(50);
            builder.AddComponentParameter(51, "Action", Action);
            builder.AddComponentParameter(52, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(53, "AutoCommit", true);
            builder.AddComponentParameter(54, "ReadOnly", ReadOnly);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
