namespace Cyrerix.Models;

/// <summary>Event counts for the current hour, today and this week, with the matching counts for the previous periods.</summary>
public record EventStats(int HourCount, int TodayCount, int WeekCount, int PreviousHourCount,
                          int YesterdayCount, int LastWeekCount);
