using System.Collections.Concurrent;
using System.Threading.Channels;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Pending detection work, at most two frames per sensor. Live work is refused while the
/// sensor's minimum interval has not elapsed, and a newer live frame replaces a pending one
/// (<see cref="Superseded"/>). Archived and pushed work waits in its own stored slot, which is
/// taken before live work; a replaced stored frame counts in <see cref="DroppedStored"/>.
/// The consumer waits on one readiness channel instead of scanning the slots.
/// </summary>
internal sealed class DetectionQueue
{
    /// <summary>
    /// One lock-guarded record per sensor; every read and write of its fields happens inside lock
    /// (slots), so the live and stored slots, due time and waiting start always change together.
    /// </summary>
    private sealed class Slots
    {
        /// <summary>Newest live frame not yet analysed.</summary>
        public DetectionWork? Live;

        /// <summary>Archived or pushed frame not yet analysed; taken before live work.</summary>
        public DetectionWork? Stored;

        /// <summary>Earliest time the sensor accepts new live or pushed work.</summary>
        public DateTime NextDueUtc;

        /// <summary>When this sensor first became unprocessed, for the latency metric.</summary>
        public DateTime? WaitingSinceUtc;
    }

    private readonly ConcurrentDictionary<int, Slots> _slots = new();
    /// <summary>
    /// Sensor ids with a signal already in the channel; each id sits in the channel at most once,
    /// however many offers arrive before it is taken.
    /// </summary>
    private readonly ConcurrentDictionary<int, byte> _queued = new();
    private readonly Channel<int> _ready =
        Channel.CreateUnbounded<int>(new UnboundedChannelOptions { SingleReader = true });

    private long _superseded;
    public long Superseded => Interlocked.Read(ref _superseded);

    /// <summary>Stored frames replaced before analysis.</summary>
    private long _droppedStored;

    public long DroppedStored => Interlocked.Read(ref _droppedStored);

    public int Pending => _queued.Count;

    /// <summary>
    /// Offers live work. Refused while the sensor's minimum interval has not elapsed, or when
    /// stored work of the same or a newer sequence is waiting; otherwise it replaces any
    /// pending live work.
    /// </summary>
    public bool OfferLive(DetectionWork work, DateTime nowUtc)
    {
        // Created on first offer and kept until Remove, so a sensor's due time survives while its
        // slots are empty.
        var slots = _slots.GetOrAdd(work.Sensor.Id, static _ => new Slots());
        lock (slots)
        {
            if (nowUtc < slots.NextDueUtc)
                return false;

            var stored = slots.Stored;
            // A stored frame at the same or a later sequence would be taken first and would drop
            // this live frame anyway, so it is refused here.
            if (stored is not null && stored.Frame.Sequence >= work.Frame.Sequence)
                return false;

            if (slots.Live is not null)
                Interlocked.Increment(ref _superseded);
            slots.Live = work;
            // Only the first pending frame sets the waiting start; a replacement keeps it, so the
            // latency covers the oldest wait, not the newest frame.
            slots.WaitingSinceUtc ??= nowUtc;
        }
        Signal(work.Sensor.Id);
        return true;
    }

    /// <summary>Queues archived work: never refused; drops pending live work that is not newer and moves the next due time.</summary>
    public void OfferArchived(DetectionWork work, DateTime nowUtc, TimeSpan interval)
    {
        var slots = _slots.GetOrAdd(work.Sensor.Id, static _ => new Slots());
        lock (slots)
        {
            if (slots.Stored is not null)
                Interlocked.Increment(ref _droppedStored);
            slots.Stored = work;
            // A live frame at or below the archived sequence would be stale once the archived
            // frame is analysed; a newer live frame is kept for later.
            if (slots.Live is { } live && live.Frame.Sequence <= work.Frame.Sequence)
                slots.Live = null;
            // Set unconditionally, even backwards, unlike TryTake, which only moves the due time
            // later.
            slots.NextDueUtc = nowUtc + interval;
            slots.WaitingSinceUtc ??= nowUtc;
        }
        Signal(work.Sensor.Id);
    }

    /// <summary>
    /// Offers pushed work into the stored slot. Refused while the sensor's minimum interval
    /// has not elapsed; refusal sheds rate instead of queueing behind it.
    /// </summary>
    public bool OfferPushed(DetectionWork work, DateTime nowUtc, TimeSpan interval)
    {
        var slots = _slots.GetOrAdd(work.Sensor.Id, static _ => new Slots());
        lock (slots)
        {
            // Pushed work shares the live work's gate, so pushing cannot outrun the minimum
            // interval.
            if (nowUtc < slots.NextDueUtc)
                return false;
            if (slots.Stored is not null)
                Interlocked.Increment(ref _droppedStored);
            slots.Stored = work;
            slots.NextDueUtc = nowUtc + interval;
            slots.WaitingSinceUtc ??= nowUtc;
        }
        Signal(work.Sensor.Id);
        return true;
    }

    /// <summary>Waits until a sensor has work pending and returns its id.</summary>
    public ValueTask<int> WaitAsync(CancellationToken ct) => _ready.Reader.ReadAsync(ct);

    /// <summary>
    /// Takes the sensor's pending work: the stored slot first, dropping live work that is not
    /// newer, else the live slot. <paramref name="waited"/> is how long the sensor had been
    /// waiting. The next due time becomes at least one interval from now, and whatever
    /// remains signals again. Returns false when no work was left.
    /// </summary>
    public bool TryTake(int sensorId, DateTime nowUtc, TimeSpan interval, out DetectionWork? work, out TimeSpan waited)
    {
        // Cleared before the slots are read, so an offer that arrives during this call signals
        // again rather than being lost behind a stale queued flag.
        _queued.TryRemove(sensorId, out _);
        work = null;
        waited = TimeSpan.Zero;
        if (!_slots.TryGetValue(sensorId, out var slots))
            return false;

        bool remaining;
        lock (slots)
        {
            if (slots.Stored is { } stored)
            {
                work = stored;
                slots.Stored = null;
                // Same rule as in OfferArchived: live work at or below the stored sequence is
                // discarded with it, so a live frame can survive only if it is newer.
                if (slots.Live is { } live && live.Frame.Sequence <= stored.Frame.Sequence)
                    slots.Live = null;
            }
            else if (slots.Live is { } front)
            {
                work = front;
                slots.Live = null;
            }
            else
                return false;

            // A missing start yields zero; a clock step backwards is clamped to zero below.
            waited = nowUtc - (slots.WaitingSinceUtc ?? nowUtc);
            if (waited < TimeSpan.Zero)
                waited = TimeSpan.Zero;

            // Never earlier than one interval from now.
            var next = nowUtc + interval;
            // Only pushed later, never earlier: a due time already set further out by archived or
            // pushed work stands. For example, interval 200 ms, taken at 10:00:00.000 with due
            // time 10:00:00.500, stays at .500.
            if (next > slots.NextDueUtc)
                slots.NextDueUtc = next;
            remaining = slots.Stored is not null || slots.Live is not null;
            // Left-over work restarts its wait now, so the next take reports only the time since
            // this one.
            slots.WaitingSinceUtc = remaining ? nowUtc : null;
        }
        if (remaining)
            Signal(sensorId);
        return true;
    }

    /// <summary>How long the sensor's work has been waiting; zero when nothing waits.</summary>
    public TimeSpan WaitingFor(int sensorId, DateTime nowUtc)
    {
        if (!_slots.TryGetValue(sensorId, out var slots))
            return TimeSpan.Zero;
        lock (slots)
        {
            return slots.WaitingSinceUtc is { } since && nowUtc > since
                ? nowUtc - since
                : TimeSpan.Zero;
        }
    }

    /// <summary>Removes a deleted sensor's slots.</summary>
    public void Remove(int sensorId) => _slots.TryRemove(sensorId, out _);

    private void Signal(int sensorId)
    {
        // TryAdd wins for one caller only, which keeps the id in the channel once; the unbounded
        // channel accepts the write unless completed.
        if (!_queued.TryAdd(sensorId, 0))
            return;
        _ready.Writer.TryWrite(sensorId);
    }
}
