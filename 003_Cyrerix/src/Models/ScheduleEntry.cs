namespace Cyrerix.Models;

/// <summary>
/// One schedule entry; Weekly uses Days and minutes, Once uses From/To.
/// </summary>
public sealed class ScheduleEntry
{
    public ScheduleEntryKind Kind { get; set; }
    public ScheduleEffect Effect { get; set; }

    /// <summary>Weekly kind: the days of week this entry applies to.</summary>
    public List<DayOfWeek> Days { get; set; } = new();

    /// <summary>Weekly kind: minutes since local midnight for the start and end of the daily range; the two must differ.</summary>
    public int FromMinutes { get; set; }
    /// <summary>
    /// End of the daily range, 1..1440; 1440 is 24:00.
    /// </summary>
    public int ToMinutes { get; set; }

    /// <summary>Once kind: the date range it is on for; To must be strictly after From.</summary>
    public DateTime? From { get; set; }
    /// <summary>
    /// Parse resets both to Unspecified kind, since they are wall-clock times.
    /// </summary>
    public DateTime? To { get; set; }
}
