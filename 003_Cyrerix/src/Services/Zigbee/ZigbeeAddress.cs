using System.Globalization;

namespace Cyrerix.Services.Zigbee;

/// <summary>Zigbee address helpers.</summary>
public static class ZigbeeAddress
{
    /// <summary>Formats an EUI64 as the canonical <c>{0:X16}</c> with no separators, e.g. <c>00158D0000ABCDEF</c>.</summary>
    public static string Format(this ulong eui64) => eui64.ToString("X16", CultureInfo.InvariantCulture);
}
