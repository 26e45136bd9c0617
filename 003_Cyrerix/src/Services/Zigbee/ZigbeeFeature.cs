using System.Globalization;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// Identifies one function of a ZigBee device: an endpoint and what that endpoint does. Shown to
/// the user as <c>ep1/temperature</c>.
/// </summary>
public readonly record struct ZigbeeFeature(byte Endpoint, ZigbeeFeatureKind Kind)
{
    /// <summary>The reading this feature produces, e.g. <c>ep1/switch</c>.</summary>
    public string Key => "ep" + Endpoint.ToString(CultureInfo.InvariantCulture) + "/" + Kind.ToString().ToLowerInvariant();

    public override string ToString() => Key;

    /// <summary>
    /// Parses a key back into a feature.
    /// </summary>
    public static bool TryParse(string? key, out ZigbeeFeature feature)
    {
        // Every failure leaves feature as default, endpoint 0 with the default kind.
        feature = default;
        if (key is null || !key.StartsWith("ep", StringComparison.Ordinal))
        {
            return false;
        }
        var slash = key.IndexOf('/');
        // slash < 3 means at least one digit follows "ep"; NumberStyles.None rejects signs and
        // spaces, and values above 255 fail the byte parse.
        if (slash < 3
            || !byte.TryParse(key.AsSpan(2, slash - 2), NumberStyles.None, CultureInfo.InvariantCulture, out var endpoint)
            || !Enum.TryParse(key[(slash + 1)..], ignoreCase: true, out ZigbeeFeatureKind kind))
        {
            return false;
        }
        feature = new(endpoint, kind);
        return true;
    }
}
