/*
 * Renders the form for an object-detected condition: one checkbox per detection group with a
 * summary line, a whole-percent confidence input, and a list of region-name chips. A text box with
 * suggestions adds to that list. Group toggles, confidence edits and region adds or removals each
 * write into Node and then await Changed from the base class. Typing only touches the private
 * _region field. The suggestions in _knownRegions are gathered once in OnInitializedAsync from
 * every sensor's detection settings. AddRegion uses them to pick a stored spelling.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
/// The object-detected condition node editor: the groups watched, the confidence, and the
/// named regions the object must stand inside.
///
/// There is no zone editor here. A region's shape lives where that shape belongs - the camera's
/// settings page, drawn against a recent picture of the camera - so a rule is named regions and
/// nothing else.
///
/// A region is typed rather than picked. Regions are free-form names, and the names that matter
/// are the ones an operator drew on the camera yesterday, spelled however they chose ("Porch",
/// "Front Door", "side street"): asking him to remember which spelling the picture uses would
/// defeat the feature. A camera that has not been drawn yet is no obstacle - the list is every
/// region already drawn on any camera, and a name still to be drawn is typed as it will be.
/// </summary>
public class ObjectDetectedEditor : RuleNodeEditorBase<ObjectDetectedCondition>
{
    /// <summary>
    /// Source of the sensor list read once in OnInitializedAsync.
    /// </summary>
    [Inject] private RuleEditorLookups Lookups { get; set; } = default!;

    /// <summary>
    /// Trimmed, case-insensitively unique, sorted region names; empty until OnInitializedAsync
    /// finishes, so the suggestions start blank.
    /// </summary>
    private List<string> _knownRegions = [];
    /// <summary>
    /// Text in the region box, held outside Node so typing leaves the rule unchanged until
    /// AddRegion runs.
    /// </summary>
    private string _region = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "mb-3");
        builder.AddMarkupContent(2, "<legend class=\"field-label\">Objects <span class=\"text-muted fw-normal\">(none = any of them)</span></legend>\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "rule-checklist");
        // chosen is recomputed from Node.Groups on every render. The foreach variable is captured
        // fresh per iteration, so each handler toggles its own group.
        foreach (var group in DetectionGroups.All)
        {
            var chosen = Node.Groups.Contains(group);
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "class", "filter-drop-item " + (chosen ? "active" : ""));
            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "checkbox");
            builder.AddAttribute(9, "checked", chosen);
            builder.AddAttribute(10, "disabled", ReadOnly);
            // The event payload is ignored: the handler flips the group's membership whatever the
            // checkbox reports.
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleGroup(group)));
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n                ");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "det-swatch " + DetectionDisplay.GroupClass(group));
            builder.AddAttribute(15, "aria-hidden", "true");
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                ");
            builder.OpenElement(17, "span");
            builder.AddContent(18, DetectionGroups.Name(group));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, "\r\n    ");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "field-help");
        // aria-live lets screen readers announce SelectionText when ticking a box changes it.
        builder.AddAttribute(22, "aria-live", "polite");
        builder.AddContent(23, SelectionText);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\r\n\r\n");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "mb-3");
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "field-label");
        builder.AddAttribute(29, "for", Uid + "-score");
        builder.AddContent(30, "Minimum confidence (%)");
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n    ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "id", Uid + "-score");
        builder.AddAttribute(34, "class", "field-input");
        builder.AddAttribute(35, "type", "number");
        builder.AddAttribute(36, "inputmode", "numeric");
        builder.AddAttribute(37, "min", "1");
        builder.AddAttribute(38, "max", "100");
        builder.AddAttribute(39, "step", "1");
        builder.AddAttribute(40, "disabled", ReadOnly);
        builder.AddAttribute(41, "aria-describedby", Uid + "-score-help");
        // Bound through ScorePercent, which converts between the stored fraction and the whole
        // percent shown.
        builder.AddAttribute(42, "value", BindConverter.FormatValue(ScorePercent, CultureInfo.InvariantCulture));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder(this,
            async (int v) => { ScorePercent = v; await Changed(); }, ScorePercent, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(44, "\r\n    ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "field-help");
        builder.AddAttribute(47, "id", Uid + "-score-help");
        builder.AddContent(48, "Higher means fewer false alarms but more missed objects; 50% suits most cameras.");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n\r\n");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "mb-3");
        builder.OpenElement(52, "label");
        builder.AddAttribute(53, "class", "field-label");
        builder.AddAttribute(54, "for", Uid + "-region");
        builder.AddContent(55, "Regions ");
        builder.AddMarkupContent(56, "<span class=\"text-muted fw-normal\">(none = anywhere in the picture)</span>");
        builder.CloseElement();
        // With no regions chosen the chip list is left out entirely, which the label reads as
        // anywhere in the picture.
        if (Node.Regions.Count > 0)
        {
            builder.OpenElement(57, "ul");
            builder.AddAttribute(58, "class", "list-unstyled d-flex flex-wrap gap-1 mb-1");
            builder.AddAttribute(59, "aria-label", "Chosen regions");
            // Iterates a copy of Node.Regions; each remove button's lambda captures its own r.
            foreach (var r in Node.Regions.ToList())
            {
                builder.OpenElement(60, "li");
                builder.AddAttribute(61, "class", "d-inline-flex align-items-center gap-1");
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "type-chip");
                builder.AddMarkupContent(64, "<i class=\"bi bi-bounding-box me-1\" aria-hidden=\"true\"></i>");
                builder.AddContent(65, r);
                builder.CloseElement();
                // Read-only mode still shows chips but drops their remove buttons. Below, it omits
                // the add box entirely rather than disabling it.
                if (!ReadOnly)
                {
                    builder.OpenComponent<IconButton>(66);
                    builder.AddComponentParameter(67, "Icon", "bi-x-lg");
                    builder.AddComponentParameter(68, "Label", "Remove region " + r);
                    builder.AddComponentParameter(69, "Plain", true);
                    builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRegion(r)));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (!ReadOnly)
        {
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "d-flex gap-2");
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "id", Uid + "-region");
            builder.AddAttribute(75, "class", "field-input");
            builder.AddAttribute(76, "list", Uid + "-regions");
            builder.AddAttribute(77, "maxlength", DetectionSpec.MaxRegionNameLength);
            builder.AddAttribute(78, "autocomplete", "off");
            builder.AddAttribute(79, "placeholder", "Region name, e.g. Gate");
            builder.AddAttribute(80, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnRegionKey));
            builder.AddAttribute(81, "value", BindConverter.FormatValue(_region, culture: null));
            // Bound on input rather than change, so _region follows every keystroke and the Add
            // button's disabled state updates while typing. Only _region changes here; Changed is
            // not awaited.
            builder.AddAttribute(82, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => _region = v, _region, culture: null));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(83, "\r\n            ");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "type", "button");
            builder.AddAttribute(86, "class", "btn-filter");
            // Disabled while the box is empty or whitespace, matching the trimmed-empty check in
            // AddRegion.
            builder.AddAttribute(87, "disabled", string.IsNullOrWhiteSpace(_region));
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRegion));
            builder.AddContent(89, "Add");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\r\n        ");
            // The input's list attribute points at this datalist, so the browser offers known
            // names while still accepting any text.
            builder.OpenElement(91, "datalist");
            builder.AddAttribute(92, "id", Uid + "-regions");
            foreach (var known in _knownRegions)
            {
                builder.OpenElement(93, "option");
                builder.AddAttribute(94, "value", known);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.AddMarkupContent(95, "<div class=\"field-help\">Regions are drawn on each camera's settings page. An object counts when it stands inside one of them.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(96, "\r\n\r\n");
        builder.AddMarkupContent(97, "<div class=\"field-help mb-3\">\r\n    True when such an object appears. An object going away never makes this true; turn on\r\n    “Resolve when the source restores” to close the incident when it has gone.\r\n</div>\r\n");

        builder.OpenComponent<EditorApply>(98);
        builder.AddComponentParameter(99, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(100, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(101, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // A DetectionJson that parses to null adds no regions, and blank names are dropped.
        // Distinct keeps the first spelling met, so Porch on one camera and porch on another
        // suggest only whichever came first.
        var sensors = await Lookups.SensorsAsync();
        _knownRegions = sensors.Select(s => DetectionSpec.Parse(s.DetectionJson))
                               .SelectMany(spec => spec?.Regions ?? [])
                               .Select(r => r.Name.Trim())
                               .Where(n => n.Length > 0)
                               .Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                               .ToList();
    }

    /// <summary>The summary of a selection of nothing or everything - "any of them".</summary>
    private string SelectionText =>
        Node.Groups.Count == 0 || DetectionGroups.All.All(Node.Groups.Contains)
            ? "Any person, vehicle or animal the camera is set to detect."
            : "Only " + string.Join(" and ",
                DetectionGroups.Normalise(Node.Groups).Select(g => DetectionGroups.Name(g).ToLowerInvariant())) + ".";

    /// <summary>
    /// The groups the rule is narrowed to, as a whole - no filters drawer on a rule.
    /// </summary>
    private Task ToggleGroup(DetectionGroup group)
    {
        // Remove returns false when the group was absent, and then it is added, so one call flips
        // membership. The list is then replaced by Normalise's result.
        if (!Node.Groups.Remove(group))
            Node.Groups.Add(group);

        Node.Groups = DetectionGroups.Normalise(Node.Groups);
        return Changed();
    }

    /// <summary>
    /// Adds the typed region. The spelling stored is the one an existing region already uses,
    /// so two names that only differ in case are not stored twice.
    /// </summary>
    private Task AddRegion()
    {
        // The box is cleared before the checks, so a blank or duplicate entry still empties it.
        var name = _region.Trim();
        _region = "";

        // Blank names and names already chosen in any casing return without awaiting Changed.
        if (name.Length == 0 || Node.Regions.Contains(name, StringComparer.OrdinalIgnoreCase))
            return Task.CompletedTask;

        // With Front Door known, typing " front door " trims to "front door" and stores "Front
        // Door". A name not yet drawn anywhere is stored as typed.
        Node.Regions.Add(_knownRegions.FirstOrDefault(r => string.Equals(r, name, StringComparison.OrdinalIgnoreCase)) ?? name);
        return Changed();
    }

    /// <summary>Enter in the box adds it.</summary>
    private Task OnRegionKey(KeyboardEventArgs e) => e.Key == "Enter" ? AddRegion() : Task.CompletedTask;

    private Task RemoveRegion(string r)
    {
        // Removes every entry equal to r ignoring case, so case variants of r go too.
        Node.Regions.RemoveAll(x => string.Equals(x, r, StringComparison.OrdinalIgnoreCase));
        return Changed();
    }

    /// <summary>The confidence as the percentage the operator sees. 50% suits most cameras.</summary>
    private int ScorePercent
    {
        // Clamps MinScore to 0..1 and rounds to a whole percent: 0.5 shows 50, 0.456 shows 46, 1.7
        // shows 100. NaN or infinity shows 50.
        get => double.IsFinite(Node.MinScore) ? (int)Math.Round(Math.Clamp(Node.MinScore, 0, 1) * 100) : 50;
        // Clamps to 1..100 and stores a fraction: 150 stores 1.0 and 0 stores 0.01. This setter
        // never writes below 0.01, though the getter can show 0.
        set => Node.MinScore = Math.Clamp(value, 1, 100) / 100.0;
    }
}
