using System.Collections.Concurrent;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// A loop's state at the time of the snapshot. The age is measured on the
/// monotonic clock, so a change of the wall clock cannot make a loop look
/// dead or alive when it is not.
/// </summary>
public sealed record LoopState(
    string Name,
    LoopImportance Importance,
    TimeSpan Interval,
    TimeSpan Age,
    TimeSpan AllowedAge,
    long Passes,
    long Failures,
    int ConsecutiveFailures)
{
    /// <summary>
    /// Equal to the allowed age still counts as alive; only a strictly greater age is stale.
    /// </summary>
    public bool Stale => Age > AllowedAge;
}

/// <summary>
/// The heartbeat registry behind the loops we own.
///
/// Every background loop registers once and then beats after each completed
/// pass. A loop whose age since its last beat grows past its allowed age is
/// stale until it beats again.
///
/// Nothing here uses the wall clock; all ages are taken from the monotonic
/// timestamp of the clock.
/// </summary>
public sealed class ServiceLiveness
{
    /// <summary>
    /// The floor under the allowed age. Without this a one-second loop would go
    /// stale after three seconds.
    /// </summary>
    public static readonly TimeSpan MinimumStale = TimeSpan.FromMinutes(2);

    private sealed class Loop
    {
        public readonly string Name;
        public readonly LoopImportance Importance;
        public readonly TimeSpan Interval;

        /// <summary>
        /// The pause before the first pass; until that pass has completed, a
        /// loop is entitled to be that much older than its interval allows.
        /// </summary>
        public readonly TimeSpan StartDelay;

        /// <summary>
        /// A monotonic timestamp from the clock: registration time until the first beat, then the
        /// time of the last beat. Written and read with Volatile because beats and snapshots run on
        /// different threads.
        /// </summary>
        public long Since;
        public long Passes;
        public long Failures;
        public int ConsecutiveFailures;

        public Loop(string name, LoopImportance importance, TimeSpan interval,
                    TimeSpan startDelay, long since)
        {
            Name = name;
            Importance = importance;
            Interval = interval;
            StartDelay = startDelay;
            Since = since;
        }
    }

    private readonly TimeProvider _clock;
    private readonly long _created;
    /// <summary>
    /// Names compare ordinally, so names differing only in case are separate loops. Registering an
    /// existing name replaces it and restarts its counters and age.
    /// </summary>
    private readonly ConcurrentDictionary<string, Loop> _loops = new(StringComparer.Ordinal);

    public ServiceLiveness(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _created = _clock.GetTimestamp();
    }

    /// <summary>Since the registry was created.</summary>
    public TimeSpan Uptime => _clock.GetElapsedTime(_created);

    /// <param name="interval">
    /// How often the loop is expected to beat; the allowed age is derived from it.
    /// </param>
    /// <param name="importance">
    /// How much the loop's quiet means.
    /// </param>
    /// <param name="startDelay">
    /// The pause before it beats the first time; negative values count as zero.
    /// </param>
    public void Register(string name, TimeSpan interval, LoopImportance importance,
                         TimeSpan startDelay = default)
        => _loops[name] = new Loop(name, importance, interval,
                                   startDelay < TimeSpan.Zero ? TimeSpan.Zero : startDelay,
                                   _clock.GetTimestamp());

    /// <summary>
    /// Confirms that the loop is still there after a completed pass, and
    /// clears its run of consecutive failures.
    /// </summary>
    public void Beat(string name)
    {
        // Beats for a name that is not registered, or was unregistered, are dropped rather than
        // recreating the entry.
        if (!_loops.TryGetValue(name, out Loop? loop)) { return; }

        // Stamp the time before counting the pass. A snapshot may then see a fresh age with the
        // old count, which can only shorten the allowance, never hide a stale loop.
        Volatile.Write(ref loop.Since, _clock.GetTimestamp());
        Interlocked.Increment(ref loop.Passes);
        // A reset written concurrently with an increment in Failed can be lost either way; the run
        // count is a report, not a guard.
        Volatile.Write(ref loop.ConsecutiveFailures, 0);
    }

    /// <summary>
    /// The pass has failed. The age is not reset, so a loop whose passes keep
    /// failing goes stale just like one that has stopped.
    /// </summary>
    public void Failed(string name)
    {
        if (!_loops.TryGetValue(name, out Loop? loop)) { return; }

        Interlocked.Increment(ref loop.Failures);
        Interlocked.Increment(ref loop.ConsecutiveFailures);
    }

    public void Unregister(string name) => _loops.TryRemove(name, out _);

    /// <summary>
    /// The age that counts as overdue: three intervals, and not less than
    /// <see cref="MinimumStale"/>. While no pass has completed yet
    /// (<paramref name="hasCompletedAPass"/> is false) the start delay is added
    /// on top, so a loop that is wired to start late is not judged too early.
    /// </summary>
    public static TimeSpan AllowedAge(TimeSpan interval, TimeSpan startDelay, bool hasCompletedAPass)
    {
        // Three intervals, floored at MinimumStale. For example, a 10 s interval gives 30 s,
        // raised to 2 min; a 5 min interval gives 15 min.
        TimeSpan span = TimeSpan.FromTicks(Math.Max(interval.Ticks * 3, MinimumStale.Ticks));

        // The start delay only stretches the allowance before the first pass. Once Passes is above
        // zero, a loop judged late is late by its interval alone.
        return hasCompletedAPass ? span : span + startDelay;
    }

    public IReadOnlyList<LoopState> Snapshot()
    {
        // The snapshot is a copy, sorted by name so output is stable. Loops added or removed while
        // it is built may or may not appear.
        List<LoopState> snapshot = new();

        snapshot.AddRange(_loops.Values.OrderBy(l => l.Name, StringComparer.Ordinal)
                                .Select(l =>
                                {
                                    // Passes is read once and used both for the allowance and the
                                    // reported count, so the two agree within one state.
                                    long passes = Interlocked.Read(ref l.Passes);

                                    return new LoopState(
                                        l.Name,
                                        l.Importance,
                                        l.Interval,
                                        _clock.GetElapsedTime(Volatile.Read(ref l.Since)),
                                        AllowedAge(l.Interval, l.StartDelay, passes > 0),
                                        passes,
                                        Interlocked.Read(ref l.Failures),
                                        Volatile.Read(ref l.ConsecutiveFailures));
                                }));

        return snapshot.AsReadOnly();
    }
}
