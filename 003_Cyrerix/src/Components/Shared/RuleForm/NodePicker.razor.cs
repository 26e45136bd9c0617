/*
 * Shows a modal list of rule node definitions from RuleCatalog, either actions or conditions
 * depending on Kind. The list is grouped under headings and narrowed by the search box text.
 * Typing updates _query, and the picker re-renders. Items recomputes from the catalog on every
 * access, with nothing cached. Clicking an entry raises OnPick with that definition, and the
 * modal's close raises OnClose. The picker itself does not close after a pick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleForm;

// The node catalog behind the [+] buttons, built on Modal with a live filter over
// label + description + group. OnPick reports the chosen node; OnClose is the X/dismiss.
public partial class NodePicker : ComponentBase
{
    /// <summary>Kind = Action browses the actions catalog (one Actions group); otherwise
    /// the conditions catalog in its fixed group order.</summary>
    [Parameter] public RuleNodeKind Kind { get; set; } = RuleNodeKind.Condition;

    /// <summary>When true, only conditions the form builder supports are listed.
    /// Ignored for the actions browser.</summary>
    [Parameter] public bool FormOnly { get; set; } = true;

    [Parameter] public EventCallback<RuleNodeDef> OnPick { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    // Stable id for the search box.
    private readonly string _id = $"np-{Guid.NewGuid():N}";
    /// <summary>
    /// The query starts empty, so the full list shows when the picker opens, and it lasts only as
    /// long as this component instance.
    /// </summary>
    private string _query = "";

    /// <summary>
    /// Headings are rendered in this order, and a definition whose Group is not in this sequence is
    /// never listed.
    /// </summary>
    private IEnumerable<string> Groups => Kind == RuleNodeKind.Action
        ? new[] { "Actions" }
        : RuleNodeGroups.ConditionOrder;

    private IEnumerable<RuleNodeDef> Items
    {
        get
        {
            // FormOnly filters conditions by FormSupported, while actions are taken whole.
            // Example: with FormOnly false, every condition passes this first filter.
            IEnumerable<RuleNodeDef> src = Kind == RuleNodeKind.Action
                ? RuleCatalog.Actions
                : RuleCatalog.Conditions.Where(d => !FormOnly || d.FormSupported);

            // A null, empty or whitespace-only query skips the text filter entirely.
            if (string.IsNullOrWhiteSpace(_query)) return src;

            // Matching is a case-insensitive substring test on any of three fields. Example: for
            // actions, typing "act" keeps every definition whose Group is "Actions", even if its
            // label and description lack those letters.
            return src.Where(d =>
                d.Label.Contains(_query, StringComparison.OrdinalIgnoreCase) ||
                d.Description.Contains(_query, StringComparison.OrdinalIgnoreCase) ||
                d.Group.Contains(_query, StringComparison.OrdinalIgnoreCase));
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var isAction = Kind == RuleNodeKind.Action;

        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Title", isAction ? "Add action" : "Add condition");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(3, "MaxWidth", "560px");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SearchBox>(5);
            content.AddComponentParameter(6, "Id", _id);
            content.AddComponentParameter(7, "Label", "Search");
            content.AddComponentParameter(8, "Placeholder", "Search…");
            content.AddComponentParameter(9, "Class", "mb-3");
            content.AddComponentParameter(10, "autofocus", true);
            content.AddComponentParameter(11, "autocomplete", "off");
            content.AddComponentParameter(12, "Value", _query);
            // Only _query changes here. The callback targets this component, which then re-renders
            // and reruns the filter with the new text.
            content.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _query = value));
            content.CloseComponent();
            content.AddMarkupContent(14, " ");

            content.OpenElement(15, "div");
            content.AddAttribute(16, "class", "rule-picker");
            content.AddAttribute(17, "role", "listbox");
            content.AddAttribute(18, "aria-label", isAction ? "Actions" : "Conditions");

            foreach (var group in Groups)
            {
                // Items reruns the catalog query once per group, then once more for the empty
                // check below.
                var defs = Items.Where(d => d.Group == group).ToList();
                // A group left with no matches gets neither a heading nor items.
                if (defs.Count == 0) continue;

                content.OpenElement(19, "div");
                content.AddAttribute(20, "class", "rule-palette-group");
                content.AddContent(21, group);
                content.CloseElement();

                foreach (var def in defs)
                {
                    content.OpenElement(22, "button");
                    content.AddAttribute(23, "type", "button");
                    content.AddAttribute(24, "class", "rule-picker-item");
                    content.AddAttribute(25, "role", "option");
                    // The foreach variable is fresh on each pass, so each button's handler raises
                    // OnPick with its own definition rather than the last one in the loop.
                    content.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(def)));

                    content.OpenElement(27, "span");
                    content.AddAttribute(28, "class", "rule-picker-icon");
                    content.OpenElement(29, "i");
                    content.AddAttribute(30, "class", "bi " + def.Icon);
                    content.AddAttribute(31, "aria-hidden", "true");
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(32, " ");

                    content.OpenElement(33, "span");
                    content.AddAttribute(34, "class", "rule-picker-text");
                    content.OpenElement(35, "span");
                    content.AddAttribute(36, "class", "rule-picker-label");
                    content.AddContent(37, def.Label);
                    content.CloseElement();
                    content.AddMarkupContent(38, " ");
                    content.OpenElement(39, "span");
                    content.AddAttribute(40, "class", "rule-picker-desc");
                    content.AddContent(41, def.Description);
                    content.CloseElement();
                    content.CloseElement();

                    content.CloseElement();
                }
            }

            // The empty-state message appears only when no definition survives the filters, and it
            // echoes the query as plain text content.
            if (!Items.Any())
            {
                content.OpenElement(42, "div");
                content.AddAttribute(43, "class", "text-muted small px-2 py-3");
                content.AddContent(44, "Nothing matches \"");
                content.AddContent(45, _query);
                content.AddContent(46, "\".");
                content.CloseElement();
            }

            content.CloseElement();
        }));
        builder.CloseComponent();
    }
}
