namespace Cyrerix.Models;

/// <summary>
/// A schedule's entries, stored as JSON in Schedule.DefinitionJson: weekly slots (days of week plus a daily time
/// range) and once windows (a from/to date range).
/// </summary>
public sealed class ScheduleDefinition
{
    /// <summary>
    /// Format version of the stored JSON; EmptyJson hard-codes 1 and must follow CurrentVersion.
    /// </summary>
    public int V { get; set; } = CurrentVersion;

    public List<ScheduleEntry> Entries { get; set; } = new();

    public const int CurrentVersion = 1;

    /// <summary>Upper bound on the number of entries.</summary>
    public const int MaxEntries = 100;

    /// <summary>The empty definition as JSON.</summary>
    public const string EmptyJson = """{"V":1,"Entries":[]}""";

    /// <summary>
    /// Serialises with the same options Parse uses to read it back.
    /// </summary>
    public string ToJson() => RuleJson.Serialize(this);

    /// <summary>
    /// Tolerant of damaged/empty JSON: returns an empty definition when the JSON can't be parsed; entries failing
    /// <see cref="Problem"/> are dropped and at most <see cref="MaxEntries"/> are kept.
    /// </summary>
    public static ScheduleDefinition Parse(string? json)
    {
        // Blank JSON gives an empty definition rather than an error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ScheduleDefinition();
        }
        try
        {
            // JSON null gives an empty definition; a null Entries list is treated as empty.
            var parsed = RuleJson.Deserialize<ScheduleDefinition>(json) ?? new ScheduleDefinition();
            // Invalid entries are dropped before the cap, so up to 100 valid ones survive.
            parsed.Entries = (parsed.Entries ?? [])
                .Where(e => e != null && Problem(e) == null)
                .Take(MaxEntries)
                .ToList();
            // Duplicate days are removed; Problem checks run earlier, on the raw values.
            foreach (var entry in parsed.Entries)
            {
                // SpecifyKind, not ToLocalTime: the stored times are wall-clock times.
                entry.Days = (entry.Days ?? []).Distinct().ToList();
                if (entry.From is { } f)
                {
                    entry.From = DateTime.SpecifyKind(f, DateTimeKind.Unspecified);
                }
                if (entry.To is { } t)
                {
                    entry.To = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
                }
            }
            return parsed;
        }
        catch (System.Text.Json.JsonException)
        {
            // Only JSON errors are caught; other exceptions propagate.
            return new ScheduleDefinition();
        }
    }

    /// <summary>
    /// Inclusive year bounds for once entries.
    /// </summary>
    private const int FirstYear = 2000;
    private const int LastYear = 2200;

    /// <summary>First problem of the definition as a user-facing sentence ("Entry 3: ..."), or null when it is valid.</summary>
    public string? Validate()
    {
        // Validate reports problems Parse would silently drop or truncate.
        if (Entries.Count > MaxEntries)
        {
            return $"A schedule can have at most {MaxEntries} entries.";
        }
        for (var i = 0; i < Entries.Count; i++)
        {
            var problem = Problem(Entries[i]);
            if (problem != null)
            {
                // Entry numbers are 1-based: index 2 reports "Entry 3".
                return $"Entry {i + 1}: {problem}";
            }
        }
        return null;
    }

    /// <summary>
    /// The entry's first problem as a user-facing sentence, or null when the entry is valid.
    /// </summary>
    public static string? Problem(ScheduleEntry e)
    {
        switch (e.Kind)
        {
            case ScheduleEntryKind.Weekly:
                if (e.Days == null || e.Days.Count == 0)
                {
                    return "pick at least one day.";
                }
                // Rejects casts outside Sunday..Saturday, e.g. (DayOfWeek)9.
                if (e.Days.Any(d => !Enum.IsDefined(d)))
                {
                    return "unknown day of the week.";
                }
                // Start 0..1439 and end 1..1440, so 1440 means midnight at day end; 1320 to 360 is
                // a range from 22:00 to 06:00 that crosses midnight.
                if (e.FromMinutes is < 0 or > 1439)
                {
                    return "the start time must be between 00:00 and 23:59.";
                }
                if (e.ToMinutes is < 1 or > 1440)
                {
                    return "the end time must be after 00:00 (use 24:00 for midnight).";
                }
                if (e.FromMinutes == e.ToMinutes)
                {
                    return "the start and end time must differ (use All day for a whole day).";
                }
                return null;
            case ScheduleEntryKind.Once:
                // Both ends are required; From and To are wall-clock times.
                if (e.From is not { } from || e.To is not { } to)
                {
                    return "give both a start and an end.";
                }
                if (from.Year is < FirstYear or > LastYear || to.Year is < FirstYear or > LastYear)
                {
                    return $"dates must be between {FirstYear} and {LastYear}.";
                }
                // A zero-length window is rejected.
                if (to <= from)
                {
                    return "the end must be after the start.";
                }
                return null;
            // Any Kind value not handled above is rejected.
            default:
                return "unknown kind of entry.";
        }
    }
}
