using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

/// <summary>Edge-local-detection settings the hub pushes in its config message.</summary>
public sealed record EdgeDetectionConfig(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("intervalSeconds")] int IntervalSeconds,
    [property: JsonPropertyName("minScore")] double MinScore);

/// <summary>Recording settings the hub pushes in its config message: depth of the rolling
/// buffer and the longest clip that can be cut from it.</summary>
public sealed record EdgeClipConfig(
    [property: JsonPropertyName("ringSeconds")] int RingSeconds,
    [property: JsonPropertyName("maxClipSeconds")] int MaxClipSeconds);
