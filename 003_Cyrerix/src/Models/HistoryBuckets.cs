namespace Cyrerix.Models;

/// <summary>Collapses raw readings and timestamps into buckets for the charts and heatmaps.</summary>
public static class HistoryBuckets
{
    /// <summary>The ten-minute slot a kept reading falls into.</summary>
    private static DateTime SlotOf(DateTime t)
        => new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute / 10 * 10, 0, DateTimeKind.Utc);

    /// <summary>Collapses a device's kept readings into ten-minute averages, max values, and the latest reading per slot.</summary>
    public static List<ReadingBucket> FromReadings(IEnumerable<(DateTime Timestamp, double Value)> readings)
        => readings
            .GroupBy(r => SlotOf(r.Timestamp))
            .Select(g =>
            {
                // The slot's last reading, by time rather than arrival order.
                var latest = g.MaxBy(r => r.Timestamp);
                // The bucket carries the latest reading's own timestamp, not the slot start, so
                // readings at 12:03 and 12:08 give a bucket stamped 12:08. Average, max and count
                // cover every reading in the slot.
                return new ReadingBucket(latest.Timestamp, g.Average(r => r.Value), g.Max(r => r.Value), g.Count(), latest.Value);
            })
            .OrderBy(b => b.Timestamp)
            .ToList();

    /// <summary>Counts timestamps into UTC hour buckets, oldest first.</summary>
    public static List<HourCount> HoursFromTimestamps(IEnumerable<DateTime> times)
        => times
            .GroupBy(t => new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc))
            .Select(g => new HourCount(g.Key, g.Count()))
            .OrderBy(h => h.Hour)
            .ToList();
}
