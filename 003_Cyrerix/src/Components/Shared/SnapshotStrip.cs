/*
 * Builds an immutable timeline view of camera frames, oldest first, plus a second view holding
 * only the frames whose detection entry has at least one item. Build sorts once, then derives
 * per-hour buckets and id-to-position indexes for both views, so later lookups by id or by hour
 * need no re-sorting.
 */
using Cyrerix.Models;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Shared;

/// Orders frames oldest → newest. Handles already-ordered input.
public sealed class SnapshotStrip
{
    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);

    private readonly Dictionary<int, int> _indexAll;
    private readonly Dictionary<int, int> _indexObjects;
    private readonly IReadOnlyDictionary<int, StoredDetections> _detections;

    private SnapshotStrip(
        IReadOnlyList<CameraImageMeta> frames,
        IReadOnlyList<CameraImageMeta> withObjects,
        IReadOnlyDictionary<int, StoredDetections> detections,
        IReadOnlyList<HourCount> hours,
        IReadOnlyList<HourCount> objectHours)
    {
        Frames         = frames;
        FramesWithObjects = withObjects;
        _detections    = detections;
        // This counts every detection entry, including entries with no items and entries whose ids
        // match no frame.
        Analysed       = detections.Count;
        Hours          = hours;
        ObjectHours    = objectHours;
        _indexAll      = IndexById(frames);
        _indexObjects  = IndexById(withObjects);
    }

    public IReadOnlyList<CameraImageMeta> Frames            { get; }
    public IReadOnlyList<CameraImageMeta> FramesWithObjects { get; }

    public int Analysed { get; }

    /// Hour buckets of the photos, oldest first.
    public IReadOnlyList<HourCount> Hours { get; }

    /// The same, counting only photos in which something was found.
    public IReadOnlyList<HourCount> ObjectHours { get; }

    public bool IsEmpty => Frames.Count == 0;

    public IReadOnlyList<CameraImageMeta> FramesFor(bool onlyWithObjects) =>
        onlyWithObjects ? FramesWithObjects : Frames;

    public IReadOnlyList<HourCount> HoursFor(bool onlyWithObjects) =>
        onlyWithObjects ? ObjectHours : Hours;

    /// -1 if the photo is not in this filter.
    public int IndexOf(int frameId, bool onlyWithObjects) =>
        (onlyWithObjects ? _indexObjects : _indexAll).GetValueOrDefault(frameId, -1);

    public List<SnapshotTick> TicksIn(DateTime hourUtc, bool onlyWithObjects)
    {
        // An input of 14:37 gives the window 14:00 to 15:00, with 15:00 excluded, so a frame
        // stamped exactly 15:00 falls only in the next hour.
        var from = HourOf(hourUtc);
        var to = from + Hour;
        // Labels is null, not an empty list, when a frame has no entry or an entry with no items.
        return FramesFor(onlyWithObjects)
            .Where(f => f.Timestamp >= from && f.Timestamp < to)
            .Select(f => new SnapshotTick(
                f.Timestamp,
                f.Id,
                _detections.TryGetValue(f.Id, out var d) && d.Items.Count > 0
                    ? d.Items.Select(i => i.Label).ToList()
                    : null))
            .ToList();
    }

    public static SnapshotStrip Build(
        IReadOnlyList<CameraImageMeta> frames,
        IReadOnlyDictionary<int, StoredDetections> detections)
    {
        // The shared Empty instance is returned, so empty input allocates no indexes or buckets.
        if (frames.Count == 0) return Empty;

        // The linear check skips sorting for input that is already ascending. OrderBy is stable,
        // so frames with equal timestamps keep their input order.
        var oldestFirst = IsOldestFirst(frames)
            ? frames
            : frames.OrderBy(f => f.Timestamp).ToList();

        var withObjects = oldestFirst
            .Where(f => detections.TryGetValue(f.Id, out var d) && d.Items.Count > 0)
            .ToList();

        return new SnapshotStrip(oldestFirst, withObjects, detections,
            HoursOf(oldestFirst, detections), HoursOf(withObjects, detections));
    }

    /// <summary>
    /// The lowest rank wins, and ties go to the highest score. First throws on empty Items, so this
    /// is only called with entries that have items.
    /// </summary>
    internal static string DominantLabel(StoredDetections d) =>
        d.Items.OrderBy(i => DetectionDisplay.Rank(i.Label)).ThenByDescending(i => i.Score).First().Label;

    private static List<HourCount> HoursOf(
        IReadOnlyList<CameraImageMeta> oldestFirst, IReadOnlyDictionary<int, StoredDetections> detections) =>
        oldestFirst
            .GroupBy(f => HourOf(f.Timestamp))
            .Select(g =>
            {
                var withObjects = g
                    .Where(f => detections.TryGetValue(f.Id, out var d) && d.Items.Count > 0)
                    .Select(f => detections[f.Id])
                    .ToList();

                // Takes the entry whose dominant label ranks lowest, with ties going to the
                // earliest frame, and maps that label to its group. An hour without objects gets
                // null.
                DetectionGroup? best = withObjects.Count == 0 ? null
                    : DetectionGroups.Of(DominantLabel(withObjects
                        .MinBy(d => DetectionDisplay.Rank(DominantLabel(d)))!));

                return new HourCount(g.Key, g.Count(), withObjects.Count, best);
            })
            .ToList();

    /// <summary>
    /// Minutes and smaller parts are dropped, and Kind is set to Utc without any conversion, so the
    /// clock hour of the input is kept as is.
    /// </summary>
    private static DateTime HourOf(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc);

    public static SnapshotStrip Empty { get; } = new([], [], new Dictionary<int, StoredDetections>(), [], []);

    private static bool IsOldestFirst(IReadOnlyList<CameraImageMeta> frames)
    {
        for (var i = 1; i < frames.Count; i++)
            if (frames[i].Timestamp < frames[i - 1].Timestamp) return false;
        return true;
    }

    private static Dictionary<int, int> IndexById(IReadOnlyList<CameraImageMeta> frames)
    {
        var index = new Dictionary<int, int>(frames.Count);
        // A repeated id overwrites the earlier one, so the index holds its last position.
        for (var i = 0; i < frames.Count; i++) index[frames[i].Id] = i;
        return index;
    }
}
