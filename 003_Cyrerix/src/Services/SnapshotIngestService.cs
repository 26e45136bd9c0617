using System.Collections.Concurrent;
using Cyrerix.Frontends;
using Cyrerix.Services.Detection;

namespace Cyrerix.Services;

/// <summary>
/// The live snapshot path: decodes and caches the newest JPEG of a sensor, broadcasts the
/// "new snapshot" signal, archives snapshots at a sensor-configured interval (at most one archive write per
/// sensor at a time, so concurrent archive writes cannot pile up), and offers each snapshot to the
/// object-detection pipeline.
/// </summary>
public sealed class SnapshotIngestService
{
    public const int DefaultArchiveIntervalSeconds = 30;

    // The warning for a rejected snapshot is logged at most once per minute per sensor, so a camera sending
    // broken data does not flood the log.
    private static readonly TimeSpan WarnInterval = TimeSpan.FromMinutes(1);

    // How long ArchiveNowAsync waits for an in-flight archive slot before giving up.
    private static readonly TimeSpan EvidenceWait = TimeSpan.FromSeconds(5);

    // The sensor-update broadcast after an archive write is throttled to one per five seconds per sensor
    // when the archive interval is shorter than that.
    internal const int MinArchiveNotifySeconds = 5;

    // The ceiling for the age an edge frame reports. The capture time is computed as now minus the age,
    // with the age clamped to between zero and this value.
    internal const int MaxEdgeFrameAgeMs = 60_000;

    /// <summary>
    /// Per-sensor state is created on first use and never removed, so every sensor id ever seen
    /// keeps an entry for the lifetime of the service.
    /// </summary>
    private readonly ConcurrentDictionary<int, SensorState> _state = new();

    // If the detection pipeline itself throws (this IS the live snapshot path), that must never take the
    // snapshot ingestion down with it.
    private readonly IDetectionPipeline _detection;

    private readonly LatestSnapshotCache _cache;
    private readonly SnapshotUpdateService _liveUpdates;
    private readonly SensorUpdateService _sensorUpdates;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SnapshotIngestService> _log;
    private readonly int _defaultArchiveInterval;

    public SnapshotIngestService(LatestSnapshotCache cache, SnapshotUpdateService liveUpdates,
        SensorUpdateService sensorUpdates, IServiceScopeFactory scopes, IConfiguration config,
        ILogger<SnapshotIngestService> log, IDetectionPipeline? detection = null)
    {
        // Without a pipeline the service still runs; every snapshot is offered to a pipeline that
        // does nothing.
        _detection = detection ?? new NullDetectionPipeline();
        _cache = cache;
        _liveUpdates = liveUpdates;
        _sensorUpdates = sensorUpdates;
        _scopes = scopes;
        _log = log;
        // A negative configured default is raised to 0, which means "archive every snapshot" under
        // ShouldArchive.
        _defaultArchiveInterval = Math.Max(0, config.GetValue("Snapshots:ArchiveIntervalSeconds", DefaultArchiveIntervalSeconds));
    }

    public async Task IngestAsync(SensorCache.Entry sensor, ReadOnlyMemory<byte> jpeg, string? remoteIp = null,
        EdgeDetectionHeader? edgeDetections = null)
    {
        // The state entry exists before any decode, so the warning throttle below has a timestamp
        // to compare against even for a sensor whose first snapshot is broken.
        var st = _state.GetOrAdd(sensor.Id, _ => new SensorState());

        // One copy serves both the cache and the archive path, so the upload buffer is not needed afterwards.
        var frame = jpeg.ToArray();
        int fullW, fullH;
        try { (fullW, fullH) = ImageHelper.Identify(frame); }
        catch (Exception ex)
        {
            // A snapshot that is not a readable image is rejected and never cached.
            var nowW = DateTime.UtcNow;
            // LastWarnUtc starts at DateTime.MinValue, so the first rejection of a sensor is
            // always logged.
            if (nowW - st.LastWarnUtc >= WarnInterval)
            {
                st.LastWarnUtc = nowW;
                _log.LogWarning(ex, "Snapshot for sensor {SensorId} rejected ({Bytes} bytes)", sensor.Id, frame.Length);
            }
            return;
        }

        var now = DateTime.UtcNow;

        // "Did the cache usefully accept this". Without an edge frame timing this is always true.
        bool usefullyCached = true;
        LatestSnapshotCache.Frame cached;
        if (edgeDetections == null)
        {
            cached = _cache.Set(sensor.Id, frame, fullW, fullH, now);
        }
        else
        {
            // An edge header with AgeMs 1500 gives a capture time 1.5 s before now; a negative age
            // counts as 0 and anything above 60000 counts as 60000, so a bogus age cannot date a
            // frame more than a minute back.
            var captureUtc = now - TimeSpan.FromMilliseconds(Math.Clamp(edgeDetections.AgeMs, 0, MaxEdgeFrameAgeMs));
            (cached, usefullyCached) = _cache.SetIfNewer(sensor.Id, frame, fullW, fullH, captureUtc);
        }

        // Only when the frame was actually used; otherwise a stale frame that was not taken would trigger a
        // pointless broadcast.
        if (usefullyCached)
        {
            await _liveUpdates.NotifyAsync(sensor.TenantId, sensor.Id);
        }

        // The archive interval of the sensor; loaded once and afterwards kept current by SetArchiveInterval.
        int archiveInterval = await ResolveArchiveIntervalAsync(sensor, st);

        int? archivedImageId = null;

        // At most one archive write per sensor at a time; snapshots arriving meanwhile are simply skipped
        // for archiving until the current write is done (or has failed).
        if (ShouldArchive(st.LastArchivedUtc, now, archiveInterval) && Interlocked.CompareExchange(ref st.ArchiveInFlight, 1, 0) == 0)
        {
            try
            {
                // The archive write is awaited before detection is offered, so an archived
                // snapshot reaches detection with its image id.
                archivedImageId = await ArchiveCoreAsync(sensor, st, frame, now, archiveInterval);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Could not archive snapshot for sensor {SensorId}", sensor.Id); }
            finally { Volatile.Write(ref st.ArchiveInFlight, 0); }
        }

        // Detection is offered even when the snapshot was not archived or the archive write
        // failed.
        OfferForDetection(sensor, cached, archivedImageId, remoteIp, edgeDetections);
    }

    // The object-detection pipeline sees every snapshot: an edge frame with its model result, otherwise the
    // snapshot with its archive image id when it was archived, or as a live snapshot without one.
    private void OfferForDetection(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, int? archivedImageId,
        string? remoteIp, EdgeDetectionHeader? edgeDetections)
    {
        try
        {
            // An edge frame always goes the edge route, even when it was also archived; the
            // archive id then travels along with it.
            if (edgeDetections != null)
            {
                _detection.OfferEdgeResult(sensor, frame, edgeDetections, archivedImageId, remoteIp);
            }
            else if (archivedImageId is int imageId)
            {
                _detection.OfferArchived(sensor, frame, imageId, remoteIp);
            }
            else
            {
                _detection.OfferLive(sensor, frame, remoteIp);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Offering a snapshot of sensor {SensorId} to object detection failed", sensor.Id);
        }
    }

    /// <summary>Archives the given snapshot of a sensor <b>right now</b>, ignoring the interval, for example as
    /// an event's evidence snapshot. The slot arbitration is the same as for regular snapshots, so archive
    /// writes never run in parallel. Unlike the regular path, this call <i>waits</i> for a free slot (five
    /// seconds at most). Returns null when the slot stayed busy or the write failed.</summary>
    public async Task<int?> ArchiveNowAsync(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame)
    {
        var st = _state.GetOrAdd(sensor.Id, _ => new SensorState());

        var deadline = DateTime.UtcNow + EvidenceWait;
        // Polls every 20 ms for the slot; with a five-second wait that is about 250 attempts
        // before giving up.
        while (Interlocked.CompareExchange(ref st.ArchiveInFlight, 1, 0) != 0)
        {
            if (DateTime.UtcNow >= deadline)
            {
                _log.LogWarning("Evidence snapshot for sensor {SensorId} not archived: another archive write did not finish", sensor.Id);
                return null;
            }

            await Task.Delay(20);
        }

        try
        {
            // Advancing LastArchivedUtc here makes the next regular snapshot wait a full interval behind the
            // forced write instead of archiving again immediately.
            int interval = await ResolveArchiveIntervalAsync(sensor, st);
            // The frame is archived as it was passed in, not the newest cached frame.
            return await ArchiveCoreAsync(sensor, st, frame.Jpeg, DateTime.UtcNow, interval);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not archive the evidence snapshot for sensor {SensorId}", sensor.Id);
            return null;
        }
        finally { Volatile.Write(ref st.ArchiveInFlight, 0); }
    }

    /// <summary>
    /// The caller must hold the archive slot of this sensor; the method neither takes nor releases
    /// it.
    /// </summary>
    private async Task<int> ArchiveCoreAsync(SensorCache.Entry sensor, SensorState st, byte[] frame, DateTime now, int interval)
    {
        // The stored copy is resized and re-encoded as JPEG in one step.
        var (processed, w, h) = ImageHelper.ResizeAndEncode(frame);
        int imageId;
        using (var scope = _scopes.CreateScope())
        {
            var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
            imageId = await data.AddCameraImageAsync(sensor.Id, processed, "image/jpeg", w, h);
        }

        // After a durable write: a failed write must not push the marker (otherwise the sensor would have
        // to wait out another full interval on failure).
        st.LastArchivedUtc = now;
        // With an interval of 2 s an archive happens every 2 s, but the broadcast still goes out
        // at most every 5 s; with an interval of 5 s or more every archive broadcasts.
        if (interval >= MinArchiveNotifySeconds || (now - st.LastHeavyNotifyUtc).TotalSeconds >= MinArchiveNotifySeconds)
        {
            st.LastHeavyNotifyUtc = now;
            await _sensorUpdates.NotifyAsync(sensor.TenantId, sensor.Id);
        }

        _log.LogDebug("Snapshot archived for sensor {SensorId} ({W}×{H}, {Bytes} bytes)", sensor.Id, w, h, processed.Length);
        return imageId;
    }

    /// <summary>Sets (or clears) the archive interval of a sensor after a configuration change. A negative value
    /// clears it, so the server default applies.</summary>
    public void SetArchiveInterval(int sensorId, int? seconds)
    {
        var st = _state.GetOrAdd(sensorId, _ => new SensorState());
        // Null or a negative value both clear the override; 0 is kept and means archive every
        // snapshot.
        st.ArchiveIntervalSeconds = seconds is >= 0 ? seconds : null;
        // Marking the interval as loaded stops ResolveArchiveIntervalAsync from overwriting this
        // value with a database read.
        st.IntervalLoaded = true;
    }

    /// <summary>The server-wide default archive interval the per-camera override falls back to (clamped to ≥ 0).</summary>
    public int ServerDefaultArchiveIntervalSeconds => _defaultArchiveInterval;

    /// <summary>The archive interval in effect for a sensor: its override, or the server default when it has none.</summary>
    public int EffectiveArchiveInterval(int sensorId)
        => _state.TryGetValue(sensorId, out var st)
            ? st.ArchiveIntervalSeconds ?? _defaultArchiveInterval
            : _defaultArchiveInterval;

    /// <summary>The archiving decision for a snapshot: archive when nothing was archived yet, when the interval
    /// is 0 or less, or when the interval has elapsed since the last archive.</summary>
    internal static bool ShouldArchive(DateTime? lastArchivedUtc, DateTime nowUtc, int archiveIntervalSeconds)
        => lastArchivedUtc is null
        || archiveIntervalSeconds <= 0
        || (nowUtc - lastArchivedUtc.Value).TotalSeconds >= archiveIntervalSeconds;

    /// <summary>The archive interval of the sensor, loaded once (null = use the default) and kept current by SetArchiveInterval.</summary>
    private async Task<int> ResolveArchiveIntervalAsync(SensorCache.Entry sensor, SensorState st)
    {
        // A failed load leaves IntervalLoaded false, so the next snapshot tries again and the
        // server default applies meanwhile.
        if (!st.IntervalLoaded)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
                var cfg = await data.GetLiveCameraConfigAsync(sensor.Token);
                // A missing config or a null interval both mean the server default.
                st.ArchiveIntervalSeconds = cfg?.SnapshotArchiveIntervalSeconds;
                st.IntervalLoaded = true;
            }
            catch (Exception ex) { _log.LogDebug(ex, "Could not load the archive interval for sensor {SensorId}", sensor.Id); }
        }

        // A negative interval stored in the database is used as is and, like 0, archives every
        // snapshot.
        return st.ArchiveIntervalSeconds ?? _defaultArchiveInterval;
    }

    private sealed class SensorState
    {
        public int? ArchiveIntervalSeconds;                        // null ⇒ use the configured server default
        public bool IntervalLoaded;
        public DateTime? LastArchivedUtc;
        public DateTime LastHeavyNotifyUtc;
        public DateTime LastWarnUtc;
        public int ArchiveInFlight;                                // 0 = free, 1 = a snapshot write running
    }
}
