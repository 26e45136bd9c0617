using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

/// <summary>Hub→edge: cut the rolling recording ring into a clip, capped at MaxMs of video.</summary>
public sealed record EdgeClipCommand(
    [property: JsonPropertyName("clipId")] int ClipId,
    [property: JsonPropertyName("leadMs")] int LeadMs,
    [property: JsonPropertyName("untilMs")] int UntilMs,
    [property: JsonPropertyName("maxMs")] int MaxMs,
    [property: JsonPropertyName("type")] string Type = "clip");

/// <summary>Edge→hub: the clip couldn't be produced, with the reason.</summary>
public sealed record EdgeClipFailed(
    [property: JsonPropertyName("clipId")] int ClipId,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("type")] string Type = "clipFailed");
