/*
 * Counts one sensor's readings for the current UTC hour, the current UTC day and all time in one
 * database query.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    // Reading counts for the current UTC hour, the current UTC day and all time, counted server-side in one query.
    public async Task<(int hour, int today, int total)> GetSensorReadingCountsAsync(int sensorId)
    {
        using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        DateTime now = DateTime.UtcNow;
        // Truncates to the hour, e.g. 14:37:12 UTC becomes 14:00:00 UTC.
        DateTime hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        DateTime dayStart = now.Date.ToUniversalTime();
        // Grouping on a constant puts all of the sensor's rows into one group, so all three counts
        // come back together.
        var rows = await db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == sensorId)
            .GroupBy(r => 1)
            .Select(g => new
            {
                Hour = g.Count(r => r.Timestamp >= hourStart),
                Today = g.Count(r => r.Timestamp >= dayStart),
                Total = g.Count()
            })
            .ToListAsync();
        // A sensor with no readings produces no group and an empty list, which is reported as all
        // zeros.
        return rows.Count == 0 ? (0, 0, 0) : (rows[0].Hour, rows[0].Today, rows[0].Total);
    }
}
