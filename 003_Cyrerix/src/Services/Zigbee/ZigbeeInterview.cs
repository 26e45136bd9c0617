using System.Globalization;
using System.Text.Json;
using EmberZNet;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// The remembered half of an interview: what a joined device said about itself, kept so that a
/// restart does not lose it.
///
/// Serialised as JSON, so this type is schema - renaming a property here silently orphans stored
/// interviews, so keep it additive.
/// </summary>
public sealed class ZigbeeInterview
{
    /// <summary>The device's endpoints.</summary>
    public List<EndpointInfo> Endpoints { get; set; } = [];

    /// <summary>
    /// Attribute values by <see cref="AttributeKey"/>; <see cref="Remembers"/> picks which are
    /// worth keeping.
    /// </summary>
    public Dictionary<string, double> Attributes { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Null when the attribute was never remembered, so callers fall back rather than read zero.
    /// </summary>
    public double? Get(byte endpoint, ushort cluster, ushort attribute) =>
        Attributes.TryGetValue(AttributeKey(endpoint, cluster, attribute), out var value) ? value : null;

    /// <summary>
    /// Only the attributes that say how to read a device's values: the IAS zone type and the
    /// scaling of metering and electrical measurement.
    /// </summary>
    public static bool Remembers(ushort cluster, ushort attribute) => (cluster, attribute) switch
    {
        (0x0500, 0x0001) => true,
        (0x0702, >= 0x0300 and <= 0x0302) => true,
        (0x0B04, 0x0604 or 0x0605) => true,
        _ => false,
    };

    // Endpoint 1, cluster 0402, attribute 0001 -> "1/0402/0001".
    public static string AttributeKey(byte endpoint, ushort cluster, ushort attribute) =>
        $"{endpoint.ToString(CultureInfo.InvariantCulture)}/{cluster:X4}/{attribute:X4}";

    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so stored property names
    /// follow this setting as well as the property names.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>An absent or corrupt string reads as no interview rather than failing.</summary>
    public static ZigbeeInterview Parse(string? json)
    {
        // Whitespace alone is treated as absent, not as invalid JSON.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new();
        }
        try
        {
            // Deserialize returns null for the JSON literal null, which also reads as an empty
            // interview.
            return JsonSerializer.Deserialize<ZigbeeInterview>(json, Options) ?? new();
        }
        catch (JsonException)
        {
            // Only JsonException is caught; a wrong-typed value or malformed text both end here
            // and discard the whole interview.
            return new();
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Options);
}
