/*
 * Provides a multi-select for sensor categories, sensor types and, optionally, event natures.
 * Clicks add or remove entries directly in the lists the parent passes in, then raise OnChanged.
 * Chosen categories narrow which types are listed, and a filter text kept only in this component
 * narrows them further by name. Types already selected stay in Types even when the categories or
 * filter hide them from view. The nature row renders only when Natures is non-null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>Categories + sensor-type + (optional) nature multi-select. Mutates the bound lists in place.</summary>
public class SensorKindPicker : ComponentBase
{
    [Parameter, EditorRequired] public List<SensorCategory> Categories { get; set; } = [];
    [Parameter, EditorRequired] public List<SensorType> Types { get; set; } = [];
    [Parameter] public List<EventNature>? Natures { get; set; }   // null = hide the nature row
    [Parameter] public EventCallback OnChanged { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Only these natures get buttons, in this order; any other EventNature already in Natures
    /// stays there, because no button exists to remove it.
    /// </summary>
    private static readonly EventNature[] ShownNatures =
        [EventNature.Alarm, EventNature.Trouble, EventNature.OpenClose, EventNature.Status, EventNature.Restore];

    /// <summary>
    /// A six-hex-character random suffix keeps element ids such as "skp" + suffix + "-cats" unique
    /// when several pickers share a page, so label "for" and aria-labelledby attributes point at
    /// the right elements.
    /// </summary>
    private readonly string _uid = "skp" + Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// Not a parameter, so the filter never reaches the parent and starts empty for each new
    /// instance.
    /// </summary>
    private string _filter = "";

    /// <summary>
    /// With no categories chosen, every SensorType is a candidate; otherwise the types of each
    /// chosen category are concatenated. Unknown is dropped, a non-blank filter keeps names
    /// containing it case-insensitively, and the result is ordered by display name. The query is
    /// lazy, so each enumeration reruns it.
    /// </summary>
    private IEnumerable<SensorType> VisibleTypes
    {
        get
        {
            IEnumerable<SensorType> types = Categories.Count == 0
                ? Enum.GetValues<SensorType>()
                : Categories.SelectMany(SensorMeta.GetTypesInCategory);
            types = types.Where(t => t != SensorType.Unknown);
            if (!string.IsNullOrWhiteSpace(_filter))
                types = types.Where(t => SensorMeta.GetName(t).Contains(_filter, StringComparison.OrdinalIgnoreCase));
            return types.OrderBy(SensorMeta.GetName);
        }
    }

    /// <summary>
    /// Remove returns false when the item was absent, and the item is then added, so one click
    /// flips membership before the parent is notified.
    /// </summary>
    private Task ToggleCat(SensorCategory c) { if (!Categories.Remove(c)) Categories.Add(c); return OnChanged.InvokeAsync(); }
    private Task ToggleType(SensorType t) { if (!Types.Remove(t)) Types.Add(t); return OnChanged.InvokeAsync(); }
    /// <summary>
    /// Without a Natures list no nature row is rendered, so this returns a completed task without
    /// raising OnChanged.
    /// </summary>
    private Task ToggleNature(EventNature n) { if (Natures == null) return Task.CompletedTask; if (!Natures.Remove(n)) Natures.Add(n); return OnChanged.InvokeAsync(); }
    /// <summary>
    /// Empties the whole list, including selected types that the current categories or filter hide.
    /// </summary>
    private Task ClearTypes() { Types.Clear(); return OnChanged.InvokeAsync(); }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "id", _uid + "-cats");
        builder.AddContent(5, "Categories ");
        builder.AddMarkupContent(6, "<span class=\"text-muted fw-normal\">(none = any)</span>");
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex flex-wrap gap-1 mt-1");
        builder.AddAttribute(10, "role", "group");
        builder.AddAttribute(11, "aria-labelledby", _uid + "-cats");
        foreach (var cat in SensorMeta.AllCategories)
        {
            var selected = Categories.Contains(cat);
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-filter btn-filter-check " + (selected ? "active" : ""));
            builder.AddAttribute(15, "aria-pressed", selected ? "true" : "false");
            builder.AddAttribute(16, "disabled", ReadOnly);
            // Each iteration captures its own cat, so each button toggles only its own category.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCat(cat)));
            builder.OpenElement(18, "i");
            // Combines the Bootstrap Icons base class with the category's icon class; aria-hidden
            // keeps the decorative icon out of the accessible name.
            builder.AddAttribute(19, "class", "bi " + SensorMeta.GetCategoryIcon(cat) + " me-1");
            builder.AddAttribute(20, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddContent(21, SensorMeta.GetCategoryName(cat));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "mb-3");
        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "class", "field-label");
        builder.AddAttribute(27, "for", _uid + "-filter");
        builder.AddContent(28, "Sensor types ");
        builder.AddMarkupContent(29, "<span class=\"text-muted fw-normal\">(none = any)</span>");
        builder.CloseElement();
        builder.OpenComponent<SearchBox>(31);
        builder.AddComponentParameter(32, "Id", _uid + "-filter");
        builder.AddComponentParameter(33, "Placeholder", "Filter types…");
        builder.AddComponentParameter(34, "Class", "mb-1");
        builder.AddComponentParameter(35, "Value", _filter);
        // Only stores the text and raises no OnChanged, since no bound list changes; the event
        // callback on this component triggers the re-render that reapplies VisibleTypes.
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _filter = value));
        builder.CloseComponent();
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "rule-checklist");
        builder.AddAttribute(40, "role", "group");
        builder.AddAttribute(41, "aria-label", "Sensor types");
        foreach (var t in VisibleTypes)
        {
            var selected = Types.Contains(t);
            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "filter-drop-item " + (selected ? "active" : ""));
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "type", "checkbox");
            // Checked state is derived from Types on every render, not kept by the input itself.
            builder.AddAttribute(46, "checked", selected);
            builder.AddAttribute(47, "disabled", ReadOnly);
            // The handler ignores the event's checked value and simply flips membership in Types,
            // relying on one change event per click.
            builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleType(t)));
            builder.CloseElement();
            builder.OpenElement(50, "span");
            builder.AddContent(51, SensorMeta.GetName(t));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Enumerates the query a second time; it is empty when the filter matches no name or when
        // the chosen categories yield only Unknown.
        if (!VisibleTypes.Any())
            builder.AddMarkupContent(52, "<div class=\"text-muted x-small px-2 py-1\">No matching types.</div>");
        builder.CloseElement();
        // The count covers all selected types, hidden ones included: with three selected and two
        // filtered out of view, it still reads "3 selected".
        if (Types.Count > 0)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "field-help d-flex align-items-center gap-2");
            builder.AddContent(55, Types.Count);
            builder.AddContent(56, " selected ");
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "btn-filter");
            builder.AddAttribute(60, "disabled", ReadOnly);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearTypes));
            builder.AddMarkupContent(62, "<i class=\"bi bi-x-circle me-1\" aria-hidden=\"true\"></i>Clear");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Natures != null)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "mb-3");
            builder.OpenElement(65, "span");
            builder.AddAttribute(66, "class", "field-label");
            builder.AddAttribute(67, "id", _uid + "-nat");
            builder.AddContent(68, "Event nature ");
            builder.AddMarkupContent(69, "<span class=\"text-muted fw-normal\">(none = any)</span>");
            builder.CloseElement();
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "d-flex flex-wrap gap-1 mt-1");
            builder.AddAttribute(73, "role", "group");
            builder.AddAttribute(74, "aria-labelledby", _uid + "-nat");
            foreach (var n in ShownNatures)
            {
                var selected = Natures.Contains(n);
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "class", "btn-filter btn-filter-check " + (selected ? "active" : ""));
                builder.AddAttribute(78, "aria-pressed", selected ? "true" : "false");
                builder.AddAttribute(79, "disabled", ReadOnly);
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleNature(n)));
                // Renders the enum member's ToString() name as the button text.
                builder.AddContent(81, n);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
