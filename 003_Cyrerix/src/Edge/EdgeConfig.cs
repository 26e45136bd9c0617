/*
 * Describes the hub's config message to an edge: its token and RTSP source, an optional snapshot
 * interval, and optional detection and clip settings.
 */
using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

/// <summary>
/// Detection and Clips stay out of the JSON when null, whatever serializer options are used.
/// </summary>
public record EdgeConfig(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("rtspUrl")] string RtspUrl,
    [property: JsonPropertyName("snapshotIntervalSeconds")] int? SnapshotIntervalSeconds = null,
    // Message type on the wire; defaults to "config".
    [property: JsonPropertyName("type")] string Type = "config",
    [property: JsonPropertyName("detection")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EdgeDetectionConfig? Detection = null,
    [property: JsonPropertyName("clips")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] EdgeClipConfig? Clips = null);
