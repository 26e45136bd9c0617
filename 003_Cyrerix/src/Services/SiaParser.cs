using System.Text.RegularExpressions;

namespace Cyrerix.Services;

/// <summary>Parsed SIA Level-2 alarm message. SIA carries no device identity, only the account.</summary>
public record SiaParsedEvent(string AccountCode, string EventCode, int Partition, int Zone, string RawMessage);

/// <summary>
/// Parses SIA Level-2 messages, e.g. <c>SIAP[00][1234]14|PA001|ti11:45:32 da02-26-2026|st1|</c>.
/// Only the event block and account are read; timestamps and state flags are ignored.
/// </summary>
public static class SiaParser
{
    /// <summary>
    /// A bracketed group of 1 to 8 alphanumerics is taken as the account; a leading numeric length
    /// field such as [00] in the example is passed over when another bracketed group follows it.
    /// </summary>
    private static readonly Regex AccountPattern = new(@"(?:\[[0-9]+\])?\[([A-Za-z0-9]{1,8})\]", RegexOptions.Compiled);
    /// <summary>
    /// Partition and zone are both greedy over 1 to 3 digits: "PA001" splits as partition 00 and
    /// zone 1, because the first group gives back only what the second needs.
    /// </summary>
    private static readonly Regex EventBlockPattern = new(@"\|(?<code>[A-Z]{2})(?<partition>\d{1,3})(?<zone>\d{1,3})\|", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    public static SiaParsedEvent? Parse(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return null;

        var accountMatch = AccountPattern.Match(message);
        var accountCode = accountMatch.Success ? accountMatch.Groups[1].Value.TrimStart('0') : string.Empty;
        // An empty or all-zero account maps to "0", the same result NormalizeAccount gives in
        // SiaDc09.
        if (accountCode.Length == 0) accountCode = "0";

        var eventMatch = EventBlockPattern.Match(message);
        if (!eventMatch.Success)
            return null;

        var eventCode = eventMatch.Groups["code"].Value.ToUpperInvariant();
        // Each group has at most three digits, so parsing cannot overflow; it runs on the current
        // culture.
        var partition = int.Parse(eventMatch.Groups["partition"].Value);
        var zone = int.Parse(eventMatch.Groups["zone"].Value);

        return new SiaParsedEvent(accountCode, eventCode, partition, zone, message);
    }
}
