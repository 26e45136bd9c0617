using System.Text.Json;
using System.Text.Json.Nodes;

namespace Cyrerix.Services.Devices;

/// <summary>
/// The dot-path of an HTTP output's state in its device's answer, e.g. "ison" or
/// "data.temperature"; a number indexes an array. No path means the whole answer.
/// </summary>
public static class OutputStatePath
{
    /// <summary>Whether a path can be followed: empty, or segments none of which is blank.</summary>
    public static bool IsValid(string? path) =>
        string.IsNullOrWhiteSpace(path) || path.Split('.').All(s => s.Trim().Length > 0);

    /// <summary>
    /// The text found at the path in <paramref name="body"/>: a string as it is, anything else
    /// as JSON. Null when the answer is not JSON or the path leads nowhere.
    /// </summary>
    public static string? Extract(string? body, string? path)
    {
        if (body is null)
            return null;
        if (string.IsNullOrWhiteSpace(path))
            return body;

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }

        foreach (var segment in path.Split('.'))
        {
            var key = segment.Trim();
            node = node switch
            {
                JsonObject obj => obj[key],
                JsonArray array when int.TryParse(key, out var i) && i >= 0 && i < array.Count => array[i],
                _ => null,
            };
            if (node is null)
                return null;
        }

        return node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : node!.ToJsonString();
    }
}
