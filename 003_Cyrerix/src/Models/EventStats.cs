namespace Cyrerix.Models;

/// <summary>Event counts for the current hour, today and this week, with the matching counts for the previous periods.</summary>
public record EventStats(int HourCount, int TodayCount, int WeekCount, int PreviousHourCount,
                          int YesterdayCount, int LastWeekCount)
{
    /// <summary>No events in any period.</summary>
    public static readonly EventStats Zero = new(0, 0, 0, 0, 0, 0);
}
