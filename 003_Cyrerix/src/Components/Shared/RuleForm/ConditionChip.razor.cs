/*
 * Renders one condition node as a chip whose header button raises OnToggle, showing the catalog
 * icon and label for the node plus a RuleText summary. It holds no state beyond its fixed body id.
 * The host decides Expanded and ReadOnly and handles removal. The inline RuleNodeEditorHost gets
 * the same node and the host's OnChanged. The layout matches ActionChip's but has no When picker,
 * and its icon span has no action-specific class.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Components.Shared.RuleNodeEditors;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleForm;

// Display+edit chip for one condition node: the phrase, a remove button unless read-only,
// and the node's inline editor while expanded.
public partial class ConditionChip : ComponentBase
{
    [Parameter, EditorRequired] public ConditionNode Node { get; set; }
    /// Display names used to describe the condition, built by the host page.
    [Parameter] public RuleNames Names { get; set; }
    [Parameter] public bool Expanded { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public EventCallback OnToggle { get; set; }
    [Parameter] public EventCallback OnRemove { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Unlike ActionChip, the catalog lookup takes the whole node rather than a type value, and it
    /// runs again on each read during a render.
    /// </summary>
    private RuleNodeDef Def => RuleCatalog.For(Node);

    // Stable per-chip id: aria-controls must never collapse to "" as chips insert and remove
    // above them.
    private readonly string _bodyId = $"cr-{Guid.NewGuid():N}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rule-row " + (Expanded ? "expanded" : ""));

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "rule-chip");
        builder.AddAttribute(5, "aria-expanded", Expanded ? "true" : "false");
        builder.AddAttribute(6, "aria-controls", _bodyId);
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggle.InvokeAsync()));

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "rule-chip-icon");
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
        // The summary is rebuilt from the node on each render, so it follows edits made in the
        // inline editor once the host re-renders this chip.
        builder.AddContent(22, RuleText.Describe(Node, Names));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, " ");

        builder.OpenElement(24, "i");
        builder.AddAttribute(25, "class", "bi " + (Expanded ? "bi-chevron-up" : "bi-chevron-down") + " rule-chip-caret");
        builder.AddAttribute(26, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();

        // With ReadOnly set, the only interactive parts left are the toggle button and whatever
        // the editor itself offers in read-only mode.
        if (!ReadOnly)
        {
            builder.OpenComponent<IconButton>(27);
            builder.AddComponentParameter(28, "Icon", "bi-x-lg");
            builder.AddComponentParameter(29, "Label", "Remove " + Def.Label);
            builder.AddComponentParameter(30, "Plain", true);
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync()));
            builder.CloseComponent();
        }

        // Collapsing removes the editor component, so none of the editor's internal state survives
        // between expansions.
        if (Expanded)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "rule-row-body");
            builder.AddAttribute(34, "id", _bodyId);
            builder.OpenComponent<RuleNodeEditorHost>(35);
            builder.AddComponentParameter(36, "Condition", Node);
            // Editor changes go to the host's OnChanged callback, and the chip adds no handling of
            // its own.
            builder.AddComponentParameter(37, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            builder.AddComponentParameter(38, "AutoCommit", true);
            builder.AddComponentParameter(39, "ReadOnly", ReadOnly);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
