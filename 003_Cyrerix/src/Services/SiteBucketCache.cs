using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services;

/// One averaging slot of one metric at a place: mean, peak and last value over [Last - slot, Last].
internal sealed record SlotRow(int SensorId, DateTime Last, double Average, double Max, int Count, double LastValue);

/// <summary>Per place, the readings of a rolling window bucketed into slots, one row per sensor
/// and slot. The first ask reads the whole window; later asks read only from the newest slot on
/// and fold that in. While a place keeps being asked about, it is rebuilt in full off the
/// caller's path every <see cref="RebuildAfter"/>, and places left alone for
/// <see cref="ForgetAfter"/> are dropped.</summary>
public class SiteBucketCache
{
    /// <summary>
    /// Pruning is skipped until this many places are resident, so a small cache never pays for the
    /// scan on each request.
    /// </summary>
    private const int PruneFrom = 50;

    private readonly TimeSpan _window;
    private readonly TimeSpan _slot;
    private readonly int _keyLength;
    private readonly Func<DateTime> _now;
    private readonly ILogger _log;

    public SiteBucketCache(ILogger<SiteBucketCache>? log = null)
        : this(TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), () => DateTime.UtcNow, log)
    { }

    internal SiteBucketCache(Func<DateTime> now)
        : this(TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), now, null)
    { }

    /// <summary>How long after the last full build a place that keeps being asked about is
    /// rebuilt in full again, off the caller's path.</summary>
    public TimeSpan RebuildAfter { get; init; } = TimeSpan.FromMinutes(30);

    /// <summary>How long a site has to have gone unasked about before its rows are dropped
    /// with the rest.</summary>
    public TimeSpan ForgetAfter { get; init; } = TimeSpan.FromHours(6);

    // One entry per place recently asked about.
    private readonly ConcurrentDictionary<int, Entry> _sites = new();

    internal SiteBucketCache(TimeSpan window, TimeSpan slot,
        Func<DateTime> now, ILogger? log)
    {
        _window = window;
        _slot = slot;
        // Key length follows the slot size. 13 characters of "yyyy-MM-dd HH:mm" keep "yyyy-MM-dd
        // HH" (hourly) and 15 keep "yyyy-MM-dd HH:m" (ten minutes). For 14:37 that gives
        // "2024-05-01 14" or "2024-05-01 14:3".
        _keyLength = slot >= TimeSpan.FromHours(1) ? 13 : 15;
        _now = now;
        _log = log;
    }

    /// <summary>Places resident right now.</summary>
    public int Count => _sites.Count;

    /// <summary>The rebuild last started off the caller's path, for tests to settle on.</summary>
    internal Task? PendingRebuild { get; private set; }

    /// <summary>Forget a place's rows.</summary>
    public void Forget(int siteId) => _sites.TryRemove(siteId, out _);

    /// <summary>The site's rows bucketed into slots.</summary>
    /// <para>
    ///   <paramref name="query"/> reads rows from the given time on — the whole window the
    ///   first time, and from the start of the slot before the newest one after that.
    /// </para>
    internal async Task<List<SlotRow>> GetAsync(int siteId,
        Func<DateTime, Task<List<SlotRow>>> query,
        CancellationToken ct = default)
    {
        var entry = _sites.GetOrAdd(siteId, _ => new Entry());
        await entry.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _now();
            var cutoff = now - _window;
            // Stamped so that Prune can tell which places have been left alone.
            entry.LastUsedUtc = now;

            // ThroughUtc falling before the cutoff means the place went unasked for longer than
            // the whole window, so an incremental read would leave a gap.
            if (!entry.Built || entry.ThroughUtc < cutoff)
            {
                // The first ask, or the cached rows have fallen behind the window: read it in full.
                var all = await query(cutoff).ConfigureAwait(false);
                entry.Slots = Index(all);
                entry.Built = true;
                entry.BuiltUtc = now;
            }
            else
            {
                // Pick up from a little before the newest slot we already have, so it is
                // recounted in full from what's there now; everything before it stays.
                var from = SlotStart(entry.ThroughUtc - _slot);
                // Keys compare ordinally in time order, because the format is fixed-width and
                // zero-padded.
                var fromKey = Key(from);
                var fresh = await query(from).ConfigureAwait(false);

                // Every slot from fromKey on is dropped before the fresh rows go in, so a slot
                // shrinking or vanishing in the source is reflected and not kept stale.
                foreach (var sensor in entry.Slots.Values)
                    foreach (var k in sensor.Keys.Where(k => string.CompareOrdinal(k, fromKey) >= 0).ToList())
                        sensor.Remove(k);

                foreach (var r in fresh)
                    Put(entry.Slots, r);

                // Every `RebuildAfter` while this place keeps being asked about, rebuild in full
                // off the caller's path, to pick up rows written behind the newest slot.
                if (now - entry.BuiltUtc >= RebuildAfter && !entry.Rebuilding)
                {
                    // The flag is set under the gate, so only one background rebuild per place
                    // runs at a time; RebuildAsync clears it when done.
                    entry.Rebuilding = true;
                    // This is not awaited, so the caller returns with the incremental result. The
                    // task runs without the gate and takes it itself before writing.
                    PendingRebuild = RebuildAsync(entry, query);
                }
            }
            // Set after either branch, so the next incremental read starts one slot before this
            // time.
            entry.ThroughUtc = now;

            // What has drifted out of the window goes now, rather than waiting on the next
            // rebuild.
            var oldestKey = Key(SlotStart(cutoff));
            // The keys are copied with ToList because sensors are removed from entry.Slots inside
            // the loop.
            foreach (var sensorId in entry.Slots.Keys.ToList())
            {
                var slots = entry.Slots[sensorId];
                foreach (var k in slots.Keys.Where(k => string.CompareOrdinal(k, oldestKey) < 0).ToList())
                    slots.Remove(k);
                if (slots.Count == 0) entry.Slots.Remove(sensorId);
            }

            // The rows are copied out while the gate is held, because a later request or rebuild
            // may replace or change entry.Slots.
            var result = entry.Slots.Values.SelectMany(s => s.Values).ToList();
            // Prune runs while holding this entry's gate, so this entry's CurrentCount is 0 and it
            // is never dropped here. It also carries a fresh LastUsedUtc.
            Prune(now);
            return result;
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    /// <summary>Rebuild one place's slots in full, off the caller's path.</summary>
    private async Task RebuildAsync(Entry entry, Func<DateTime, Task<List<SlotRow>>> query)
    {
        var started = _now();
        try
        {
            // Task.Run keeps the whole read off the thread that started the rebuild, which is
            // still holding the gate in GetAsync. Waiting for the gate only happens after the
            // read.
            var all = await Task.Run(() => query(started - _window)).ConfigureAwait(false);
            // The gate is taken only to swap in the result, so concurrent requests block for the
            // assignment and not for the query.
            await entry.Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                entry.Slots = Index(all);
                entry.BuiltUtc = started;
                // Built in full, so the next read on top starts from here.
                entry.ThroughUtc = started;
            }
            finally
            {
                entry.Gate.Release();
            }
        }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException
                                      or InvalidOperationException
                                      or IOException)
        {
            // Logged rather than thrown, since no caller waits on this. Stamped anyway, so
            // the next attempt waits another `RebuildAfter` rather than following on every ask.
            _log?.LogWarning(ex, "Rebuilding the reading slots of a place failed");
            // This takes the gate and has no cancellation token, so it waits for any request in
            // progress.
            await entry.Gate.WaitAsync().ConfigureAwait(false);
            try { entry.BuiltUtc = started; }
            finally { entry.Gate.Release(); }
        }
        finally
        {
            // This is cleared without the gate, on every exit path, including exceptions the
            // filter above lets escape.
            entry.Rebuilding = false;
        }
    }

    private Dictionary<int, SortedDictionary<string, SlotRow>> Index(IEnumerable<SlotRow> rows)
    {
        var slots = new Dictionary<int, SortedDictionary<string, SlotRow>>();
        foreach (var r in rows) Put(slots, r);
        return slots;
    }

    private void Put(Dictionary<int, SortedDictionary<string, SlotRow>> slots, SlotRow row)
    {
        if (!slots.TryGetValue(row.SensorId, out var m))
            slots[row.SensorId] = m = new SortedDictionary<string, SlotRow>(StringComparer.Ordinal);
        // A second row for the same sensor and slot key replaces the first, so within a slot the
        // last row read wins.
        m[Key(row.Last)] = row;
    }

    /// <summary>The start of the slot containing `t` — on the hour when the slot is an hour
    /// or more, otherwise on the enclosing ten minutes.</summary>
    internal DateTime SlotStart(DateTime t)
    {
        // The ten-minute rounding is fixed and not derived from _slot. Any slot under an hour is
        // aligned to 10 minutes, for example 14:37 becomes 14:30. The result is stamped Utc
        // without converting t.
        return _slot >= TimeSpan.FromHours(1)
            ? new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0, DateTimeKind.Utc)
            : new DateTime(t.Year, t.Month, t.Day, t.Hour,
                           t.Minute / 10 * 10, 0, DateTimeKind.Utc);
    }

    /// <summary>The string key a slot and its rows are ordered and looked up by — the time in
    /// UTC, cut to the hour or to the ten minutes, whichever the slot size is.</summary>
    internal string Key(DateTime t)
    {
        // Only Local times are converted. Unspecified times are taken as already UTC.
        var u = t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;
        return u.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)[.._keyLength];
    }

    /// <summary>Drop places not asked about for <see cref="ForgetAfter"/>, once there are enough
    /// resident to be worth checking.</summary>
    private void Prune(DateTime now)
    {
        if (_sites.Count < PruneFrom) return;
        foreach (var (id, entry) in _sites)
        {
            // Left alone long enough, and not held by a request or rebuild right now.
            if (now - entry.LastUsedUtc > ForgetAfter && entry.Gate.CurrentCount > 0)
                _sites.TryRemove(id, out _);
        }
    }

    private sealed class Entry
    {
        // One request or rebuild at a time per place.
        public readonly SemaphoreSlim Gate = new(1, 1);

        // Per sensor, its slot rows in key order.
        public Dictionary<int, SortedDictionary<string, SlotRow>> Slots = new();
        /// <summary>
        /// This gates the periodic rebuild, and it is stamped even when a rebuild fails.
        /// </summary>
        public DateTime BuiltUtc;
        /// <summary>
        /// This is the time the cached slots are current through, and the next incremental read
        /// starts from it.
        /// </summary>
        public DateTime ThroughUtc;
        public DateTime LastUsedUtc;
        public bool Built;
        public bool Rebuilding;
    }
}
