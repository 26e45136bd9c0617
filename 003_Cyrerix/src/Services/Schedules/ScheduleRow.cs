namespace Cyrerix.Services.Schedules;

/// <summary>A schedule as the administration list shows it.</summary>
public sealed record ScheduleRow(
    int Id,
    string Name,
    string Description,
    string TimeZoneId,
    int EntryCount,
    bool Active,
    ScheduleTransition? Next,
    DateTime UpdatedAt);
