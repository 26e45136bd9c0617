using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// How a rule notices that a camera can see a person or a vehicle: which kinds of object, how
/// confident the detection must be, which parts of the image count, how long the scene must be
/// quiet before it is clear again, and whether to record a clip.
///
/// <para>Persisted as JSON on the rule row.</para>
/// </summary>
public sealed class DetectionSpec
{
    /// <summary>
    /// These limits are enforced only by Validate, not by the setters or by Parse.
    /// </summary>
    public const int MaxRegions = 8;
    public const int MaxRegionPoints = 32;
    public const int MaxRegionNameLength = 40;
    public const int MinIntervalSeconds = 1;
    public const int MaxIntervalSeconds = 3600;
    public const int MinClearAfterSeconds = 5;
    public const int MaxClearAfterSeconds = 86400;

    /// <summary>The kinds of object a new spec watches for.</summary>
    public static readonly IReadOnlyList<DetectionGroup> DefaultGroups = [DetectionGroup.People, DetectionGroup.Vehicles];

    public bool Enabled { get; set; }

    public DetectionRunOn RunOn { get; set; }

    public int IntervalSeconds { get; set; } = 5;

    /// <summary>The kinds of object the rule is about.</summary>
    public List<DetectionGroup> Groups { get; set; } = [.. DefaultGroups];

    /// <summary>The score a reported object has to reach before it counts, 0–1.</summary>
    public double MinScore { get; set; } = 0.5;

    public ClipSpec? Clip { get; set; }

    /// <summary>
    /// Restricts the rule to parts of the camera's image. Empty means "anywhere in the image".
    /// </summary>
    public List<DetectionRegion> Regions { get; set; } = new();

    /// <summary>How long the analytic has to report nothing before the rule accepts that the
    /// scene is clear again. Too small and the window closes and reopens during a single visit;
    /// too large and another person entering is not noticed until the previous one has gone.</summary>
    public int ClearAfterSeconds { get; set; } = 60;

    /// <summary>
    /// Reads a spec from its JSON; null when the JSON is empty or malformed.
    /// </summary>
    public static DetectionSpec? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // Deserialize may still return null, for example for the JSON literal null.
            return System.Text.Json.JsonSerializer.Deserialize<DetectionSpec>(json, RuleJson.Options);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON errors are swallowed; other exceptions reach the caller.
            return null;
        }
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, RuleJson.Options);

    /// <summary>The rule saved before <see cref="Groups"/> existed, which named the things it
    /// watched for — "Person", "Vehicle" — as strings. Read back and turned into
    /// <see cref="Groups"/>; never written.</summary>
    [JsonInclude, JsonPropertyName("classes")]
    List<string>? LegacyClasses
    {
        get => null;
        // A null legacy array leaves Groups as they are. If both "classes" and the groups property
        // appear, whichever the serializer reads last wins.
        set => Groups = value is null ? Groups : DetectionGroups.FromClasses(value);
    }

    /// <summary>The problems with this spec; empty when it is valid.</summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();

        if (IntervalSeconds is < MinIntervalSeconds or > MaxIntervalSeconds)
            problems.Add($"The detection interval must be between {MinIntervalSeconds} and {MaxIntervalSeconds} seconds.");
        // MinScore is 0–1, so 0.05–0.99 shows as 5%–99%. IsFinite is checked first because NaN
        // fails both range comparisons.
        if (!double.IsFinite(MinScore) || MinScore is < 0.05 or > 0.99)
            problems.Add("The minimum confidence must be between 5% and 99%.");
        if (ClearAfterSeconds is < MinClearAfterSeconds or > MaxClearAfterSeconds)
            problems.Add($"The quiet period must be between {MinClearAfterSeconds} seconds and 24 hours.");
        if (Clip is { } clip)
        {
            if (clip.PreRollSeconds is < 0 or > ClipSpec.MaxPreRollSeconds)
                problems.Add($"The video before a detection must be between 0 and {ClipSpec.MaxPreRollSeconds} seconds.");
            if (clip.PostRollSeconds is < ClipSpec.MinPostRollSeconds or > ClipSpec.MaxPostRollSeconds)
                problems.Add($"The video after a detection must be between {ClipSpec.MinPostRollSeconds} and {ClipSpec.MaxPostRollSeconds} seconds.");
        }

        // An empty list is accepted only while the spec is disabled.
        if (Enabled && Groups.Count == 0)
            problems.Add("Choose at least one kind of object to detect: people, vehicles or animals.");
        // Catches numeric enum values in JSON that match no defined group.
        if (Groups.Any(g => !Enum.IsDefined(g)))
            problems.Add("Only people, vehicles and animals can be detected.");

        if (Regions.Count > MaxRegions)
            problems.Add($"At most {MaxRegions} regions are allowed.");

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var region in Regions)
        {
            // A null name from JSON is treated as empty rather than throwing.
            var name = region.Name?.Trim() ?? "";
            if (name.Length == 0)
                problems.Add("Every region needs a name.");
            else if (name.Length > MaxRegionNameLength)
                problems.Add($"Region names can be at most {MaxRegionNameLength} characters.");
            else if (!names.Add(name))
                problems.Add($"Two regions are called \"{name}\".");

            // The message uses the trimmed name, which may be empty.
            if (region.Points.Count is < 3 or > MaxRegionPoints)
                problems.Add($"Region \"{name}\" needs between 3 and {MaxRegionPoints} corners.");

            // The drawing runs 0–1 per axis; NaN and infinity would slip past the range
            // comparisons alone.
            if (region.Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y) ||
                p.X < 0 || p.X > 1 || p.Y < 0 || p.Y > 1))
                problems.Add($"Region \"{name}\" has a corner outside the image.");
        }

        return problems;
    }
}
