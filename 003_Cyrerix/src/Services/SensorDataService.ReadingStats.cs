using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Queries recent readings for the chart view.
/// </summary>
public partial class SensorDataService
{
    /// <param name="tenantId">Tenant the caller is entitled to read from. Any sensor outside
    /// it reads as absent (null unit), exactly like a nonexistent sensor.</param>
    public async Task<ReadingStats?> GetSensorReadingStatsAsync(int sensorId, int tenantId, TimeSpan period)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        var unit = await db.Sensors.AsNoTracking()
            .Where(s => s.Id == sensorId && s.Site!.TenantId == tenantId)
            .Select(s => s.Unit)
            .FirstOrDefaultAsync();
        if (unit is null) return null;

        var since = DateTime.UtcNow - period;
        var query = db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == sensorId && r.Timestamp >= since
                        && (r.Unit == null || r.Unit == unit));

        // Two passes: one aggregate, one bounded sample. The sample is the StatsSampleCap
        // newest by (Timestamp DESC, Id DESC) — deterministic (Id tiebreak), so the
        // percentiles are stable across reloads, and the sort set is capped. The aggregate
        // answers min/max/avg over the whole period exactly.
        var agg = await query.GroupBy(r => 1).Select(g => new
        {
            Count = g.Count(),
            Min = g.Min(r => r.Value),
            Max = g.Max(r => r.Value),
            Average = g.Average(r => r.Value),
        }).FirstOrDefaultAsync();
        if (agg is null || agg.Count == 0) return null;

        var sample = query.OrderByDescending(r => r.Timestamp).ThenByDescending(r => r.Id)
            .Take(StatsSampleCap).Select(r => r.Value);
        var sampleCount = Math.Min(agg.Count, StatsSampleCap);
        var p5 = await Percentile(sample, sampleCount, 0.05);
        var p95 = await Percentile(sample, sampleCount, 0.95);

        return new ReadingStats(agg.Count, agg.Min, agg.Max, agg.Average, p5, p95, since,
            agg.Count > StatsSampleCap);
    }

    public async Task<(List<SensorReading> Readings, Dictionary<int, int> NormalizedIds)>
        GetSensorReadingsPageAsync(int sensorId, int page, int pageSize)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The Id tiebreak keeps the Skip ordering stable across pages when timestamps tie.
        var readings = await db.SensorReadings.AsNoTracking()
            .Where(r => r.SensorId == sensorId)
            .OrderByDescending(r => r.Timestamp)
            .ThenByDescending(r => r.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        var readingIds = readings.Select(r => r.Id).ToList();
        var events = readingIds.Count == 0
            ? []
            : await db.NormalizedEvents.AsNoTracking()
                .Where(e => e.SensorReadingId.HasValue && readingIds.Contains(e.SensorReadingId.Value))
                .Select(e => new { ReadingId = e.SensorReadingId!.Value, e.Id })
                .ToListAsync();
        Dictionary<int, int> eventsByReading = events
            .GroupBy(x => x.ReadingId)
            .ToDictionary(g => g.Key, g => g.Min(x => x.Id));

        return (readings, eventsByReading);
    }
}
