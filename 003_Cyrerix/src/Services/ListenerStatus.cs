using System.Collections.Concurrent;

namespace Cyrerix.Services;

/// <summary>
/// What a listener is doing, for the status bar and the settings page. Listeners change while the
/// app is running, so their state is kept here rather than read from the settings.
/// </summary>
public sealed class ListenerStatus
{
    public enum State
    {
        /// Off, or had nothing to listen on.
        Disabled,
        Starting,
        Running,
        /// Gave up.
        Failed,
        Stopped,
    }

    public sealed record Entry(string Name, State State, string? Detail, DateTime ChangedAtUtc);

    private readonly ConcurrentDictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Replaces the whole entry so readers never see a state paired with another state's detail or
    /// time.
    /// </summary>
    public void Set(string name, State state, string? detail = null) =>
        _entries[name] = new Entry(name, state, detail, DateTime.UtcNow);

    /// <summary>
    /// Copied to an array so callers get a snapshot that later Set calls do not change.
    /// </summary>
    public IReadOnlyCollection<Entry> All => _entries.Values.ToArray();

    /// <summary>
    /// Read lazily: enumerating it later sees the entries as they are then.
    /// </summary>
    public IEnumerable<Entry> Failed => _entries.Values.Where(e => e.State == State.Failed);
}

/// <summary>
/// The latest JPEG per sensor, kept in memory.
/// </summary>
/// <remarks>
/// Entries are replaced wholesale, never mutated, because the arrays are handed out by reference.
/// </remarks>
public sealed class LatestSnapshotCache
{
    public sealed record Frame(byte[] Jpeg, int Width, int Height, DateTime CapturedUtc, long Sequence);

    private readonly ConcurrentDictionary<int, Frame> _frames = new();
    private long _sequence;

    /// <summary>
    /// Stores the frame unconditionally. Each frame gets a new sequence number, so readers can tell
    /// when there is a newer one to show.
    /// </summary>
    public Frame Set(int sensorId, byte[] jpeg, int width, int height, DateTime capturedUtc)
    {
        var frame = new Frame(jpeg, width, height, capturedUtc, Interlocked.Increment(ref _sequence));
        _frames[sensorId] = frame;
        return frame;
    }

    /// <summary>
    /// Stores the frame unless the cached one was captured later. Requests that finish out of order
    /// must not replace a newer capture with an older one. <c>Current</c> tells whether the new
    /// frame is the one now cached.
    /// </summary>
    public (Frame Frame, bool Current) SetIfNewer(
        int sensorId, byte[] jpeg, int width, int height, DateTime capturedUtc)
    {
        // The sequence number is taken even when the frame is then dropped, so numbers can skip.
        var fresh = new Frame(jpeg, width, height, capturedUtc, Interlocked.Increment(ref _sequence));
        var current = _frames.AddOrUpdate(sensorId, fresh,
            (_, old) => old.CapturedUtc > capturedUtc ? old : fresh);

        // Reference equality tells whether this very frame won, even if another frame has the same
        // capture time.
        return (fresh, ReferenceEquals(current, fresh));
    }

    public Frame? Get(int sensorId) => _frames.TryGetValue(sensorId, out var frame) ? frame : null;

    public void Remove(int sensorId) => _frames.TryRemove(sensorId, out _);

    public int Count => _frames.Count;
}
