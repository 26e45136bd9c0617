/*
 * Shared JSON helpers for edge messages: one options set for writing and reading, plus a reader
 * for the type discriminator so a message can be classified before it is deserialized.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Edge;

public static class EdgeJson
{
    private static readonly JsonSerializerOptions _opts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, _opts);

    /// <summary>Reads the <c>type</c> discriminator of a message; empty when it is absent.</summary>
    public static string TypeOf(string json)
    {
        using var doc = JsonDocument.Parse(json);

        // Also empty when type is JSON null; a non-string type makes GetString throw.
        return doc.RootElement.TryGetProperty("type", out var type) ? type.GetString() ?? "" : "";
    }

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, _opts);
}
