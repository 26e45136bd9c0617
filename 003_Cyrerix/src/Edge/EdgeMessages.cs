using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

/// <summary>The vision detector the edge is running, reported inside the capability handshake so the server can show
/// which detector is active and pace the edge's samples to it locally.</summary>
/// <param name="ModelId">Identifier of the loaded detector model.</param>
/// <param name="Provider">Execution provider the runtime resolved, e.g. "CPU", "CUDAExecutionProvider".</param>
/// <param name="MinIntervalSeconds">The edge's local pacing floor for this detector.</param>
public sealed record EdgeDetectorInfo(
    [property: JsonPropertyName("modelId")] string ModelId,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("minIntervalSeconds")] int MinIntervalSeconds);

/// <summary>The capability handshake an edge completes after opening its relay control WebSocket. Identifies the
/// edge's build, its protocol level and the detection capabilities it supports.</summary>
/// <param name="Version">The edge build's version string.</param>
/// <param name="Capabilities">Capability identifiers the edge supports and the server's dispatcher can route to it.
/// Empty on a build without detection.</param>
/// <param name="Protocol">The edge's relay control protocol level.</param>
/// <param name="Rid">Echo of the request id of the enrollment this handshake belongs to.</param>
/// <param name="Type">Envelope type; always "hello".</param>
/// <param name="Detector">The active detector, or null when the edge's build has no detection loaded.</param>
public record EdgeHello(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("capabilities")] string[] Capabilities,
    [property: JsonPropertyName("protocol")] int? Protocol = null,
    [property: JsonPropertyName("rid")] string? Rid = null,
    [property: JsonPropertyName("type")] string Type = "hello",
    [property: JsonPropertyName("detector")] EdgeDetectorInfo? Detector = null);

/// <summary>The live-update capability frame an edge sends after its handshake and whenever its capabilities or
/// detector change. The handshake's own capabilities are the authoritative initial answer; this keeps the node's
/// answer current without a re-handshake.</summary>
/// <param name="Capabilities">The edge's current supported capability identifiers. Empty means the edge is no longer
/// detection-capable.</param>
/// <param name="Detector">The active detector, or null when none is loaded.</param>
/// <param name="Type">Envelope type; always "capabilities".</param>
public sealed record EdgeCapabilities(
    [property: JsonPropertyName("capabilities")] string[] Capabilities,
    [property: JsonPropertyName("detector")] EdgeDetectorInfo? Detector = null,
    [property: JsonPropertyName("type")] string Type = "capabilities");

/// <summary>Per-device snapshot an edge pushes whenever a device's state changes. Keyed by deviceToken — the same
/// stable identity credential the relay uses for frames.</summary>
/// <param name="Type">Envelope type; always "status".</param>
/// <param name="DeviceToken">The device's stable identity token.</param>
/// <param name="State">Device state, e.g. "configured" or "pendingCredentials".</param>
/// <param name="Fps">Measured recent-average frame rate for the RTSP relay, or null when unmeasured.</param>
/// <param name="BitrateKbps">Measured recent-average bitrate for the RTSP relay, or null likewise.</param>
public record EdgeStatus(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("fps")] double? Fps = null,
    [property: JsonPropertyName("bitrate")] int? BitrateKbps = null)
{
    /// <summary>Convenience constructor fixing Type to "status" (the only envelope type this frame answers to).</summary>
    public EdgeStatus(string deviceToken, string state, double? fps = null, int? bitrateKbps = null)
        : this("status", deviceToken, state, fps, bitrateKbps) { }
}

/// <summary>The relay control protocol's liveness frame — both the server's periodic ping and the edge's reply to
/// it. The same type name is used in both directions; no other fields.</summary>
/// <param name="Type">Envelope type; "keepalive" for both directions.</param>
public record EdgeKeepalive(
    [property: JsonPropertyName("type")] string Type = "keepalive");

/// <summary>A server-to-edge control envelope naming the device it's about and the action to take.</summary>
/// <param name="Type">Envelope type, e.g. "command".</param>
/// <param name="DeviceToken">The device's stable identity token.</param>
/// <param name="Action">The action to take, e.g. "remove" or "reenroll".</param>
public record EdgeCommand(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("action")] string Action);
