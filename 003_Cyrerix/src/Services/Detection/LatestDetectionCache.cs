/*
 * Keeps only the most recent analysed frame and detections per sensor id, safe to read and replace
 * from concurrent threads.
 */
using System.Collections.Concurrent;

namespace Cyrerix.Services.Detection;

public sealed class LatestDetectionCache
{
    private readonly ConcurrentDictionary<int, Entry> _latest = new();
    /// <summary>
    /// One counter shared by all sensors: a Set for sensor 1, then sensor 2, gives sequences 1 and
    /// 2, so a changed number marks a replaced entry.
    /// </summary>
    private long _sequence;

    public Entry Set(
        int sensorId,
        byte[] jpeg,
        int width,
        int height,
        DateTime capturedUtc,
        IReadOnlyList<Detection> items,
        string? modelId,
        string? ranOn)
    {
        var entry = new Entry(
            jpeg,
            width,
            height,
            capturedUtc,
            Interlocked.Increment(ref _sequence),
            items,
            modelId,
            ranOn);
        // Overwrites any earlier entry for this sensor and stores the jpeg array as given.
        _latest[sensorId] = entry;
        return entry;
    }

    public Entry? Get(int sensorId) => _latest.TryGetValue(sensorId, out var entry) ? entry : null;

    /// <summary>
    /// Removing an absent id does nothing.
    /// </summary>
    public void Remove(int sensorId) => _latest.TryRemove(sensorId, out _);

    public sealed record Entry(
        byte[] Jpeg,
        int Width,
        int Height,
        DateTime CapturedUtc,
        long Sequence,
        IReadOnlyList<Detection> Items,
        string? ModelId,
        string? RanOn);
}
