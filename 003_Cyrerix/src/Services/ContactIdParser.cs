using System.Globalization;
using System.Text.RegularExpressions;

namespace Cyrerix.Services;

/// <summary>
/// Parses a Contact ID message as a receiver passes it on, <c>ACCT MT QXYZ GG CCC [S]</c>, e.g.
/// <c>1234 18 1131 01 015</c>: four-digit account, message type 18 or 98, qualifier, event code,
/// partition, zone and an optional checksum digit. Spaces and surrounding brackets are allowed.
/// </summary>
public static class ContactIdParser
{
    private static readonly Regex MessagePattern = new(
        @"^\[?(?<acct>[0-9A-Fa-f]{4}) ?(?:18|98) ?(?<q>[136])(?<xyz>\d{3}) ?(?<gg>\d{2}) ?(?<ccc>\d{3}) ?(?<sum>[0-9A-Fa-f])?\]?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static CidParsedEvent? Parse(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var match = MessagePattern.Match(message.Trim());
        if (!match.Success)
            return null;

        // With a checksum digit present, the sum of all 16 digits (a 0 digit counts as 10) must be
        // a multiple of 15, as the panel computed it.
        if (match.Groups["sum"].Success)
        {
            var sum = 0;
            foreach (var c in message)
                if (char.IsAsciiHexDigit(c))
                {
                    var digit = Convert.ToInt32(c.ToString(), 16);
                    sum += digit == 0 ? 10 : digit;
                }
            if (sum % 15 != 0)
                return null;
        }

        // Leading zeros are dropped as SiaParser and SiaDc09 drop them, so "0123" matches a panel
        // stored as "123"; an all-zero account becomes "0".
        var accountCode = match.Groups["acct"].Value.ToUpperInvariant().TrimStart('0');
        if (accountCode.Length == 0) accountCode = "0";

        int Number(string group) => int.Parse(match.Groups[group].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture);
        return new CidParsedEvent(accountCode, Number("xyz"), Number("q"), Number("gg"), Number("ccc"), message);
    }

    /// <summary>
    /// The qualifier as the stored event's qualifier letter: 1 (new event) is E, 3 (restore) is R,
    /// 6 (previously reported, still present) is S; any other value is kept as its digit.
    /// </summary>
    public static string QualifierLabel(int qualifier) => qualifier switch
    {
        1 => "E",
        3 => "R",
        6 => "S",
        _ => qualifier.ToString(CultureInfo.InvariantCulture),
    };
}
