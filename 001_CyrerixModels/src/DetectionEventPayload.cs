using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// One object inside a detection payload — the detector's identifying <see cref="Label"/>, its
/// confidence, where it is, and which camera regions it sits in.
/// </summary>
public sealed record DetectionPayloadItem(
    string Label,
    double Score,
    double[] Box,
    IReadOnlyList<string> Regions);

/// <summary>
/// The rich JSON payload published on the detection topics when a detector runs.
/// </summary>
public sealed record DetectionEventPayload(
    string Kind,
    string Model,
    IReadOnlyList<DetectionGroup> Groups,
    IReadOnlyList<DetectionPayloadItem> Objects,
    int? ImageId,
    DateTime FrameUtc,
    string? RanOn)
{
    /// <summary>We ran a model and found something.</summary>
    public const string KindDetected = "detected";

    /// <summary>We know the camera's detection state has changed (cleared, or reset at
    /// startup) but this payload carries no objects.</summary>
    public const string KindCleared = "cleared";

    public string ToJson() => JsonSerializer.Serialize(this, RuleJson.Options);

    /// <summary>Parses a payload; <c>null</c> for anything that is not valid JSON of this shape.</summary>
    public static DetectionEventPayload? Parse(string json)
    {
        // Blank input never reaches the deserialiser, so it returns null rather than throwing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var payload = JsonSerializer.Deserialize<DetectionEventPayload>(json, RuleJson.Options);
            if (payload == null) return null;
            // Deserialisation can leave a missing list null despite the non-nullable type, so an
            // absent Objects becomes empty here before anything enumerates it.
            var objects = payload.Objects ?? Array.Empty<DetectionPayloadItem>();
            // A payload that omits `Groups` gets them derived from its classes.
            return payload with
            {
                Groups = payload.Groups ?? DetectionGroups.FromClasses(objects.Select(o => o.Label)),
                Objects = objects,
            };
        }
        catch (JsonException)
        {
            // Malformed or wrongly shaped JSON yields null; callers handle only the null case.
            return null;
        }
    }

    /// <summary>The payload back in its typed form, for the event-rule engine and dashboard.</summary>
    public IReadOnlyList<DetectedObject> ToDetectedObjects() =>
        Objects.Select(o => new DetectedObject(o.Label, o.Score, o.Regions)).ToList();
}

public static class DetectionGroups
{
    /// <summary>
    /// Every defined group in declaration order, which is the order Normalise sorts into, since it
    /// orders by the enum's underlying value.
    /// </summary>
    public static readonly IReadOnlyList<DetectionGroup> All = Enum.GetValues<DetectionGroup>();

    /// <summary>
    /// Each class name appears under one group only; a repeat across groups would make building
    /// ByClass throw on a duplicate key.
    /// </summary>
    private static readonly (DetectionGroup Group, string[] Classes)[] Catalog =
    [
        (DetectionGroup.People, ["person"]),
        (DetectionGroup.Vehicles, ["car", "truck", "bus", "motorcycle", "bicycle", "train", "boat", "airplane"]),
        (DetectionGroup.Animals, ["dog", "cat", "bird", "horse", "sheep", "cow", "bear", "elephant", "zebra", "giraffe"]),
    ];

    /// Keyed on the detector class names of each group and on the group's noun, ignoring case.
    private static readonly System.Collections.Frozen.FrozenDictionary<string, DetectionGroup> ByClass =
        Catalog.SelectMany(e => e.Classes.Append(Noun(e.Group)).Select(c => KeyValuePair.Create(c, e.Group)))
            .ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// The group a detected class belongs to; <c>null</c> when it belongs to none.
    public static DetectionGroup? Of(string? label) =>
        label != null && ByClass.TryGetValue(label.Trim(), out var group) ? group : null;

    /// The noun of the group a detected class belongs to; the label itself when it belongs to none.
    public static string? NounOf(string? label) => Of(label) is { } group ? Noun(group) : label;

    /// <summary>
    /// A group missing from Catalog gives the default tuple, whose null Classes falls back to an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> ClassesOf(DetectionGroup group) =>
        Catalog.FirstOrDefault(e => e.Group == group).Classes ?? [];

    /// Valid, de-duplicated, sorted.
    public static List<DetectionGroup> Normalise(IEnumerable<DetectionGroup>? groups) =>
        (groups ?? []).Where(Enum.IsDefined).Distinct().Order().ToList();

    /// The groups for a set of detected classes, in <see cref="All"/> order; empty when none
    /// of them belongs to any.
    public static List<DetectionGroup> FromClasses(IEnumerable<string>? classes) =>
        Normalise((classes ?? []).Select(Of).OfType<DetectionGroup>());

    /// <summary>
    /// The enum member name, so it changes if a member is renamed.
    /// </summary>
    public static string Name(DetectionGroup group) => group.ToString();

    /// <summary>
    /// Any group other than People and Vehicles, including an undefined value, reads as "animal".
    /// </summary>
    public static string Noun(DetectionGroup group) => group switch
    {
        DetectionGroup.People => "person",
        DetectionGroup.Vehicles => "vehicle",
        _ => "animal",
    };
}
