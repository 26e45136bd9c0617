namespace Cyrerix.Services;

using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

public partial class SensorDataService
{
    /// <summary>
    /// Compute event statistics for the given sensor relative to the current clock.
    /// All values are counts of readings in the current and previous hour, day and week (UTC, weeks start on Monday).
    /// </summary>
    public async Task<EventStats> GetSensorEventStatsAsync(int sensorId)
    {
        var now = DateTime.UtcNow;
        // Truncates to the start of the current hour and keeps the UTC kind.
        var hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        var dayStart = now.Date.ToUniversalTime();
        var dayOfWeek = (int)now.DayOfWeek;
        // Steps back to Monday. DayOfWeek counts Sunday as 0, so Sunday goes back 6 days and
        // Wednesday (3) goes back 2.
        var weekStart = dayStart.AddDays(-(dayOfWeek == 0 ? 6 : dayOfWeek - 1));
        var prevHourStart = hourStart.AddHours(-1);
        var yesterdayStart = dayStart.AddDays(-1);
        var lastWeekStart = weekStart.AddDays(-7);

        // Fetch the minimal set of rows needed to answer all queries in one query.
        using var db = await _dbFactory.CreateDbContextAsync();

        // The earlier of the two starts is the filter's lower bound, so every window's rows are in
        // the one query.
        var from = lastWeekStart < yesterdayStart ? lastWeekStart : yesterdayStart;
        // Grouping on a constant folds all matching rows into a single group, so the six counts
        // come back as one row from one query.
        var rows = await db.SensorReadings
            .AsNoTracking()
            .Where(r => r.SensorId == sensorId && r.Timestamp >= from)
            .GroupBy(_ => 1)
            .Select(g => new
                {
                    Hour = g.Count(hr => hr.Timestamp >= hourStart),
                    Today = g.Count(hr => hr.Timestamp >= dayStart),
                    Week = g.Count(hr => hr.Timestamp >= weekStart),
                    PrevHour = g.Count(hr => hr.Timestamp >= prevHourStart && hr.Timestamp < hourStart),
                    Yesterday = g.Count(hr => hr.Timestamp >= yesterdayStart && hr.Timestamp < dayStart),
                    LastWeek = g.Count(hr => hr.Timestamp >= lastWeekStart && hr.Timestamp < weekStart),
                })
            .ToListAsync();

        // With no matching readings there is no group, and so no row; every count is zero.
        if (rows.Count == 0)
            return new EventStats(0, 0, 0, 0, 0, 0);

        var r = rows[0];
        return new EventStats(r.Hour, r.Today, r.Week, r.PrevHour, r.Yesterday, r.LastWeek);
    }
}
