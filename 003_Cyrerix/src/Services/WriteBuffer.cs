using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services;

/// <summary>
/// Takes the rows the ingest path need not wait for — raw requests, normalized events and the
/// Sensor roll-up (value, LastSeen, status) — and writes them in batches off that path, once a
/// second and once more when the host stops. Each stream holds at most <see cref="Capacity"/>
/// rows; beyond that new rows are dropped and counted. Sensor updates coalesce per sensor, the
/// latest wins. A failed flush puts its rows back for the next one; a row the database refuses
/// (a constraint) is dropped and counted so it cannot block the rows behind it. Each sensor
/// written is announced, so live pages re-read its new value and status.
/// </summary>
public sealed class WriteBuffer : BackgroundService
{
    /// <summary>The loop's name in the background-loop health registry.</summary>
    public const string LoopName = "write-buffer";

    /// <summary>Most rows one stream holds before new ones are dropped.</summary>
    public const int Capacity = 10_000;

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    /// <summary>SQLite's result code for a violated constraint.</summary>
    private const int SqliteConstraint = 19;

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<WriteBuffer> _log;
    private readonly ServiceLiveness? _liveness;
    private readonly SensorCache? _cache;
    private readonly SensorUpdateService? _updates;

    private readonly Lock _lock = new();
    private List<RawRequest> _raw = new();
    private List<NormalizedEvent> _normalized = new();
    private Dictionary<int, SensorStatusUpdate> _sensors = new();

    private long _droppedRaw;
    private long _droppedNormalized;
    private long _flushFailures;
    private int _consecutiveFlushFailures;
    private long _lastDropTicks;

    public WriteBuffer(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<WriteBuffer> log,
        ServiceLiveness? liveness = null, SensorCache? cache = null, SensorUpdateService? updates = null)
    {
        _dbFactory = dbFactory;
        _log = log;
        _liveness = liveness;
        _cache = cache;
        _updates = updates;
    }

    /// <summary>Rows waiting, per stream.</summary>
    public (int Raw, int Normalized, int Sensors) Pending
    {
        get { lock (_lock) return (_raw.Count, _normalized.Count, _sensors.Count); }
    }

    /// <summary>Rows given up since start, per stream.</summary>
    public (long Raw, long Normalized) GetDropCounts() =>
        (Interlocked.Read(ref _droppedRaw), Interlocked.Read(ref _droppedNormalized));

    /// <summary>Flushes that failed and put their rows back, since start.</summary>
    public long FlushFailures => Interlocked.Read(ref _flushFailures);

    /// <summary>Failed flushes in a row; a flush that succeeds resets it.</summary>
    public int ConsecutiveFlushFailures => Volatile.Read(ref _consecutiveFlushFailures);

    /// <summary>When the last row was given up; null when none was.</summary>
    public DateTime? LastDropUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastDropTicks);
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    public void EnqueueRawRequest(RawRequest raw)
    {
        lock (_lock)
        {
            if (_raw.Count < Capacity) { _raw.Add(raw); return; }
        }
        Dropped(ref _droppedRaw, 1);
    }

    public void EnqueueNormalizedEvent(NormalizedEvent ev)
    {
        lock (_lock)
        {
            if (_normalized.Count < Capacity) { _normalized.Add(ev); return; }
        }
        Dropped(ref _droppedNormalized, 1);
    }

    /// <summary>
    /// A reading of the sensor arrived now: its value and LastSeen are refreshed and it is Online,
    /// since the status is data-derived. A later update of the same sensor replaces this one.
    /// </summary>
    /// <param name="monitorUptime">Either way the reading makes the sensor Online: a monitored one
    /// comes back from the worker's Offline, an unmonitored one keeps its live status until the
    /// worker's reset after silence.</param>
    public void EnqueueSensorStatus(int sensorId, double value, bool monitorUptime)
    {
        var update = new SensorStatusUpdate(value, DateTime.UtcNow, SensorStatus.Online);
        lock (_lock) _sensors[sensorId] = update;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        ResilientLoop.RunAsync(LoopName, LoopImportance.Required, Interval,
            FlushAsync, _log, stoppingToken, _liveness);

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        // The last rows go out after the loop has ended, so nothing flushes concurrently.
        try
        {
            await FlushAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            var (raw, normalized, sensors) = Pending;
            _log.LogError(ex, "WriteBuffer: the final flush failed; {Raw} raw request(s), {Normalized} event(s) " +
                "and {Sensors} sensor update(s) are lost", raw, normalized, sensors);
        }
    }

    /// <summary>
    /// Writes everything waiting. Events go before raw requests and the sensor roll-up last. A
    /// failure puts the rows not written back in front of newer ones and is rethrown, so the loop
    /// counts the pass as failed.
    /// </summary>
    private async Task FlushAsync(CancellationToken ct)
    {
        List<RawRequest> raw;
        List<NormalizedEvent> normalized;
        Dictionary<int, SensorStatusUpdate> sensors;
        lock (_lock)
        {
            (raw, _raw) = (_raw, new());
            (normalized, _normalized) = (_normalized, new());
            (sensors, _sensors) = (_sensors, new());
        }

        try
        {
            if (normalized.Count > 0)
            {
                await InsertAsync(normalized, (db, ev) => db.NormalizedEvents.Add(ev),
                    () => Dropped(ref _droppedNormalized, 1), ct);
                normalized.Clear();
            }
            if (raw.Count > 0)
            {
                await InsertAsync(raw, (db, r) => db.RawRequests.Add(r),
                    () => Dropped(ref _droppedRaw, 1), ct);
                raw.Clear();
            }
            if (sensors.Count > 0)
            {
                await UpdateSensorsAsync(sensors, ct);
                sensors.Clear();
            }
            Volatile.Write(ref _consecutiveFlushFailures, 0);
        }
        catch (Exception)
        {
            PutBack(raw, normalized, sensors);
            Interlocked.Increment(ref _flushFailures);
            Interlocked.Increment(ref _consecutiveFlushFailures);
            throw;
        }
    }

    /// <summary>
    /// Inserts the rows in one save. When the database refuses the batch for a constraint, the rows
    /// are saved one by one and each refused one dropped through <paramref name="refused"/>.
    /// </summary>
    private async Task InsertAsync<T>(List<T> rows, Action<ApplicationDbContext, T> add,
        Action refused, CancellationToken ct) where T : class
    {
        try
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            foreach (var row in rows) add(db, row);
            await db.SaveChangesAsync(ct);
            return;
        }
        catch (DbUpdateException ex) when (IsConstraint(ex))
        {
            _log.LogWarning(ex, "WriteBuffer: a batch of {Count} {Type} row(s) was refused; saving them one by one",
                rows.Count, typeof(T).Name);
        }

        for (var i = 0; i < rows.Count; i++)
        {
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync(ct);
                add(db, rows[i]);
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (IsConstraint(ex))
            {
                refused();
                _log.LogWarning(ex, "WriteBuffer: dropped a {Type} row the database refuses", typeof(T).Name);
            }
            catch (Exception)
            {
                // Keeps only the rows not yet written for the put-back.
                rows.RemoveRange(0, i);
                throw;
            }
        }
    }

    private async Task UpdateSensorsAsync(Dictionary<int, SensorStatusUpdate> sensors, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        foreach (var (sensorId, u) in sensors.ToList())
        {
            // A roll-up written directly since this one was taken is newer: LastSeen keeps it.
            var query = db.Sensors.Where(s => s.Id == sensorId && s.LastSeen <= u.LastSeen);
            if (u.NewStatus is { } status)
                await query.ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.CurrentValue, u.CurrentValue)
                    .SetProperty(x => x.LastSeen, u.LastSeen)
                    .SetProperty(x => x.Status, status), ct);
            else
                await query.ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.CurrentValue, u.CurrentValue)
                    .SetProperty(x => x.LastSeen, u.LastSeen), ct);
            sensors.Remove(sensorId);
            if (_updates is not null && _cache?.GetById(sensorId) is { } cached)
                await _updates.NotifyAsync(cached.TenantId, sensorId);
        }
    }

    private void PutBack(List<RawRequest> raw, List<NormalizedEvent> normalized,
        Dictionary<int, SensorStatusUpdate> sensors)
    {
        int droppedRaw, droppedNormalized;
        lock (_lock)
        {
            droppedRaw = Merge(ref _raw, raw);
            droppedNormalized = Merge(ref _normalized, normalized);
            // An update that arrived meanwhile is newer than the one put back.
            foreach (var (id, u) in sensors)
                _sensors.TryAdd(id, u);
        }
        if (droppedRaw > 0) Dropped(ref _droppedRaw, droppedRaw);
        if (droppedNormalized > 0) Dropped(ref _droppedNormalized, droppedNormalized);
    }

    /// <summary>Older rows in front of newer ones, cut to capacity from the newest end; returns how
    /// many were cut.</summary>
    private static int Merge<T>(ref List<T> current, List<T> older)
    {
        if (older.Count == 0) return 0;
        older.AddRange(current);
        var over = Math.Max(0, older.Count - Capacity);
        if (over > 0) older.RemoveRange(Capacity, over);
        current = older;
        return over;
    }

    private void Dropped(ref long counter, int count)
    {
        Interlocked.Add(ref counter, count);
        Interlocked.Exchange(ref _lastDropTicks, DateTime.UtcNow.Ticks);
    }

    private static bool IsConstraint(DbUpdateException ex) =>
        ex.InnerException is SqliteException { SqliteErrorCode: SqliteConstraint };
}
