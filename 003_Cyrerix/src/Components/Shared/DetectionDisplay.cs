using System.Globalization;
using Cyrerix.Models;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Shared;

// How detections are displayed, independent of Razor so it is testable.
public static class DetectionDisplay
{
    // The grouping comes from the shared detection-group table.
    public static DetectionGroup? GroupOf(string label) => DetectionGroups.Of(label);

    /// <summary>
    /// Labels outside every group rank after all groups, at DetectionGroups.All.Count.
    /// </summary>
    public static int Rank(string label) =>
        GroupOf(label) is { } group ? (int)group : DetectionGroups.All.Count;

    // Keyed off the same grouping as the badges, so every person-synonym
    // shades the same colour as "person".
    public static string ColorVar(string label) => GroupOf(label) switch
    {
        DetectionGroup.People => "var(--det-person)",
        DetectionGroup.Vehicles => "var(--det-vehicle)",
        DetectionGroup.Animals => "var(--det-animal)",
        _ => "var(--det-other)",
    };

    // The badge hue class, by the same grouping.
    public static string GroupClass(string label) =>
        GroupOf(label) is { } group ? GroupClass(group) : "det-other";

    /// <summary>
    /// The class follows the group's name in lower case, so renaming a group changes its CSS class.
    /// </summary>
    public static string GroupClass(DetectionGroup group) =>
        "det-" + DetectionGroups.Name(group).ToLowerInvariant();

    // "1 person", "2 people", "4 motorcycles".
    public static string Count(string label, int n) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + (n == 1 ? label : Plural(label));

    // English plurals for COCO's noun labels. These are irregular; of the
    // rest, those ending in "s", "x", "ch" or "sh" add "es" and all others
    // add "s".
    private static readonly Dictionary<string, string> Irregular = new(StringComparer.OrdinalIgnoreCase)
    {
        ["person"] = "people",
        ["mouse"] = "mice",
        ["knife"] = "knives",
        ["sheep"] = "sheep",
        ["skis"] = "skis",
        ["scissors"] = "scissors",
        ["tv"] = "TVs",
    };

    /// <summary>
    /// Empty or null labels are returned as they are.
    /// </summary>
    public static string Plural(string label)
    {
        if (string.IsNullOrEmpty(label))
        {
            return label;
        }
        if (Irregular.TryGetValue(label, out var known))
        {
            return known;
        }
        // Suffix checks are case-sensitive while the irregular lookup is not, so "BUS" gets
        // "BUSs".
        return label.EndsWith('s') || label.EndsWith('x') ||
               label.EndsWith("ch", StringComparison.Ordinal) || label.EndsWith("sh", StringComparison.Ordinal)
            ? label + "es"
            : label + "s";
    }

    // One legend line shared by every overlay, so the captions read alike:
    // "2 people, 1 car".
    public static string Summary(IEnumerable<Detection>? items) =>
        items is null ? "" : SummaryOf(items.Select(d => d.Label));

    /// <summary>
    /// An empty collection reads "No objects detected" rather than an empty legend.
    /// </summary>
    public static string Describe(IReadOnlyCollection<Detection> items) =>
        items.Count > 0 ? Summary(items) : "No objects detected";

    /// <summary>
    /// Blank labels are dropped and synonyms folded to one noun before counting. Order is most
    /// frequent first, then group rank, then ordinal name, so equal counts read in a stable order:
    /// "2 people, 1 car".
    /// </summary>
    public static string SummaryOf(IEnumerable<string> labels) =>
        string.Join(", ", labels
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(DetectionGroups.NounOf)
            .GroupBy(l => l, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => Rank(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => Count(g.Key, g.Count())));

    // A 0..1 score as a whole percentage for the chips and tables.
    public static string Percent(double score) =>
        (Math.Round(Math.Clamp(score, 0, 1) * 100)).ToString("0", CultureInfo.InvariantCulture) + "%";

    // One legend chip's caption, with its confidence: "person 92%".
    public static string Label(Detection d) =>
        DetectionGroups.NounOf(d.Label) + " " + Percent(d.Score);

    // Numbers for the analysis table: trimmed short decimals ("0.8372"),
    // and percentages.
    public static string Num(double v) =>
        Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Up to three decimals after scaling: 0.83719 gives "83.719%".
    /// </summary>
    public static string Pct(double v) =>
        (Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1) * 100).ToString("0.###", CultureInfo.InvariantCulture) + "%";
}
