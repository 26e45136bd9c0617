using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

/// <summary>
/// Hints the hub pushes over the edge WebSocket when a new server version is available.
/// Wire shape is one JSON object with a <c>type</c> discriminator.
/// </summary>
public record EdgeUpdateHint(
    [property: JsonPropertyName("serverVersion")] string ServerVersion,
    [property: JsonPropertyName("type")] string Type = "update");
