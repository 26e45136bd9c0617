using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Options;
using Cyrerix.Models;
using Cyrerix.Services.Detection;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Analyses the images of cameras that have detection switched on with the model this server has.
/// These are live frames, archived images and pictures a device pushed. It also turns results an edge
/// sends into the same events. The HTTP threads never wait for it: they put the picture in
/// <see cref="DetectionQueue"/> and go on.
///
/// <para>Pictures run one at a time. After each run the model rests, so it is busy at most the
/// configured share of the time (docs/detection.md, section 6.2).</para>
///
/// <para>Where the model runs is set per camera (<see cref="SensorCache.Entry.Detection"/>'s
/// <see cref="DetectionSpec.RunOn"/>): on this server, on an edge, or automatically. Under <c>Auto</c>
/// the edge analyses the camera while it announces detection and has connected or sent a result within
/// <see cref="EdgeWatchdogIntervals"/> of the camera's intervals. After that the server takes the camera
/// back. A camera set to <c>Server</c> ignores results an edge sends. A camera set to <c>Edge</c> is
/// never analysed by this server.</para>
///
/// <para>Finished results cross to one worker over a channel, so the stores and the event handlers run
/// in order on one async context.</para>
/// </summary>
public sealed class DetectionService : BackgroundService, IDetectionPipeline, IDetectionStatus
{
    /// <summary>
    /// The capability an edge announces when it can run object detection itself.
    /// </summary>
    public const string EdgeCapability = "detection";

    /// <summary>
    /// How many of an edge camera's own intervals may go by without a result before the server takes the
    /// camera back (see the class notes).
    /// </summary>
    internal const int EdgeWatchdogIntervals = 3;

    /// <summary>
    /// How many of a camera's own intervals of waiting put it behind its schedule – the condition
    /// docs/detection.md, section 11.6, names.
    /// </summary>
    internal const int LagIntervals = 3;
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WarnInterval = TimeSpan.FromMinutes(1);
    private const int ResultCapacity = 256;

    /// <summary>The name the pipeline registers under with the liveness monitor.</summary>
    public const string LoopName = "detection";

    private readonly IObjectDetector _detector;
    private readonly SensorCache _sensors;
    private readonly IDetectionStore _store;
    private readonly LatestDetectionCache _analysed;
    private readonly SnapshotUpdateService _snapshotUpdates;
    private readonly IDetectionEventSink _events;
    private readonly IServiceProvider _services;
    private readonly DetectionOptions _options;
    private readonly ILogger<DetectionService> _log;
    private readonly BridgeConnectionManager? _bridges;
    private readonly TimeProvider _clock;
    private readonly CancellationToken _appStopping;
    private readonly ServiceLiveness? _liveness;
    private readonly Channel<Message> _results = Channel.CreateBounded<Message>(
        new BoundedChannelOptions(ResultCapacity)
        {
            SingleReader = true,
            // A finished picture is small; losing one of a long backlog is the right trade against
            // the producer waiting on somebody's webhook.
            FullMode = BoundedChannelFullMode.Wait,
        });
    private readonly DetectionQueue _queue = new();
    private readonly DetectionTracker _tracker;
    private readonly ConcurrentDictionary<int, CameraStats> _stats = new();
    private SnapshotIngestService? _snapshots;
    private long _analysedCount;
    private long _failed;
    private long _droppedResults;
    private long _unavailable;
    private long _ignoredEdge;
    private DateTime _lastFailureWarnUtc;

    public DetectionService(
        IObjectDetector detector,
        SensorCache sensors,
        IDetectionStore store,
        LatestDetectionCache analysed,
        SnapshotUpdateService snapshotUpdates,
        IDetectionEventSink events,
        IServiceProvider services,
        IOptions<DetectionOptions> options,
        ILogger<DetectionService> log,
        BridgeConnectionManager? bridges = null,
        TimeProvider? clock = null,
        IHostApplicationLifetime? lifetime = null,
        ServiceLiveness? liveness = null)
    {
        _detector = detector;
        _sensors = sensors;
        _store = store;
        _analysed = analysed;
        _snapshotUpdates = snapshotUpdates;
        _events = events;
        _services = services;
        _options = options.Value;
        _log = log;
        _bridges = bridges;
        _clock = clock ?? TimeProvider.System;
        _appStopping = lifetime?.ApplicationStopping ?? CancellationToken.None;
        _liveness = liveness;
        _tracker = new DetectionTracker(_clock);
    }

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Offer an image that is already archived, paced by the camera's interval.
    /// </summary>
    public void OfferArchived(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, int imageId, string? remoteIp)
    {
        if (!TryCurrent(sensor, out var current, out var spec)) return;
        var now = Now;
        // ServerRuns is false only while an edge holds the camera, so this check keeps the server
        // from analysing what the edge already covers.
        if (!Decide(current, spec, now).ServerRuns) return;
        if (!_detector.IsAvailable) return;
        _queue.OfferArchived(new DetectionWork(current, frame, DetectionSource.Archived, imageId, remoteIp), now, IntervalOf(spec));
    }

    /// <summary>
    /// Offer a snapshot session's live frame.
    /// </summary>
    public void OfferLive(SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, string? remoteIp)
    {
        if (!TryCurrent(sensor, out var current, out var spec)) return;
        var now = Now;
        if (!Decide(current, spec, now).ServerRuns || !_detector.IsAvailable) return;
        _queue.OfferLive(new DetectionWork(current, frame, DetectionSource.Live, ImageId: null, remoteIp), now);
    }

    /// <summary>
    /// Offer a picture one of the camera's devices pushed. Nothing is queued when the camera is set to
    /// run detection on its edge.
    /// </summary>
    public void OfferPushed(SensorCache.Entry sensor, byte[] jpeg, int width, int height, DateTime capturedUtc, int imageId, string? remoteIp)
    {
        if (!TryCurrent(sensor, out var current, out var spec)) return;
        // In `Edge` mode this server never analyses the camera.
        if (spec.RunOn == DetectionRunOn.Edge || !_detector.IsAvailable) return;
        var frame = new LatestSnapshotCache.Frame(jpeg, width, height, capturedUtc, default);
        _queue.OfferPushed(new DetectionWork(current, frame, DetectionSource.Pushed, imageId, remoteIp), Now, IntervalOf(spec));
    }

    /// <summary>
    /// Hand a picture an edge already analysed to the result worker in place of the model's run
    /// (docs/detection.md, sections 4 and 9).
    /// </summary>
    public void OfferEdgeResult(
        SensorCache.Entry sensor,
        LatestSnapshotCache.Frame frame,
        EdgeDetectionHeader result,
        int? imageId,
        string? remoteIp)
    {
        if (!TryCurrent(sensor, out var current, out var spec)) return;
        // Auto and Edge both accept the result. Only Server refuses it, and that refusal is only
        // counted.
        if (spec.RunOn == DetectionRunOn.Server)
        {
            // Settings may change between the edge's pass and this message; `Server` means the
            // opposite of what arrived, and the device cannot know.
            Interlocked.Increment(ref _ignoredEdge);
            return;
        }

        // Recorded before the result is posted, which may yet drop it: the edge did analyse, and the
        // camera is being cared for.
        var stats = StatsOf(current.Id);
        lock (stats)
        {
            stats.LastEdgeResultUtc = Now;
        }

        Post(new Analysed(
            new DetectionWork(current, frame, DetectionSource.Edge, imageId, remoteIp),
            result.Items,
            result.ModelId,
            RanOn: "edge"));
    }

    /// <summary>
    /// Is the camera's already-read row still current with its token, with detection switched on?
    /// </summary>
    private bool TryCurrent(SensorCache.Entry sensor, out SensorCache.Entry current, out DetectionSpec spec)
    {
        // The row is read again by id so that a setting changed since the caller looked it up
        // applies to this picture. A camera missing, switched off or with the server feature off
        // yields false.
        if (_options.Enabled && _sensors.GetById(sensor.Id) is { } fresh && fresh.Detection is { Enabled: true } d)
        {
            current = fresh;
            spec = d;
            return true;
        }

        current = sensor;
        // spec is meaningful only when the method returns true. Callers return at once on false.
        spec = null!;
        return false;
    }

    private void Post(Message message)
    {
        // TryWrite never waits, so a full channel makes it return false. Only analysed results are
        // counted as dropped. A sweep tick lost this way is replaced by the next timer tick.
        if (!_results.Writer.TryWrite(message) && message is Analysed)
        {
            // A queue this deep is a worker that stopped reading; waiting here would hold up the
            // caller. Dropping is allowed, but it must be visible.
            var dropped = Interlocked.Increment(ref _droppedResults);
            // The warning fires on the first drop and then every 100th, so a stuck worker logs at
            // a bounded rate.
            if (dropped == 1 || dropped % 100 == 0)
                _log.LogWarning("Object detection result queue is full; {Dropped} result(s) dropped so far", dropped);
        }
    }

    /// <summary>
    /// Where this camera's model runs now. An edge that announces detection counts from the moment it
    /// connects, and each result it sends refreshes the camera. After three intervals without either,
    /// the server takes <c>Auto</c> cameras back. The method is pure given its inputs.
    /// </summary>
    internal static Placement Decide(
        DetectionRunOn runOn, bool edgeCapable, DateTime? edgeConnectedUtc, DateTime? lastEdgeResultUtc, DateTime nowUtc, TimeSpan interval)
    {
        // The later of the two proofs: a result from before the edge's latest connection must not
        // count down from long ago.
        static DateTime? Max(DateTime? first, DateTime? second) => first is { } x && (second is not { } y || x > y) ? x : second;

        static string Seconds(TimeSpan t) => $"{t.TotalSeconds:0} s";

        // The window is three of the camera's intervals. For example, a 10 s interval gives an
        // edge 30 s from its connection or its last result before Auto hands the camera back to
        // the server.
        var window = TimeSpan.FromTicks(interval.Ticks * EdgeWatchdogIntervals);
        // An edge that does not announce detection never counts as recent, whatever its
        // timestamps. The comparison is strict, so at exactly one window after the proof the edge
        // has already lapsed.
        var recent = edgeCapable && Max(edgeConnectedUtc, lastEdgeResultUtc) is { } proven && nowUtc - proven < window;
        switch (runOn)
        {
            case DetectionRunOn.Server:
                return new Placement(ServerRuns: true, RunsOn: "server", Note: null);

            // Edge mode never runs on the server, even when no edge is there. The note only
            // explains the silence.
            case DetectionRunOn.Edge:
                return new Placement(
                    ServerRuns: false,
                    RunsOn: "edge",
                    Note: !edgeCapable
                        ? "No edge with object detection is connected to this camera, so nothing is analysed."
                        : !recent
                            ? $"The edge has sent no detection results for over {Seconds(window)}."
                            : null);

            // This branch is Auto and any other value. A recent edge wins. A capable edge that has
            // gone quiet still lets the server run, but carries a note saying why.
            default:
                if (recent)
                    return new Placement(ServerRuns: false, RunsOn: "edge", Note: null);
                if (!edgeCapable)
                    return new Placement(ServerRuns: true, RunsOn: "server", Note: null);
                return new Placement(
                    ServerRuns: true,
                    RunsOn: "server",
                    Note: $"The edge has sent no detection results for over {Seconds(window)}; the server analyses this camera.");
        }
    }

    /// <summary>
    /// Where one camera's model runs now, or <c>null</c> when detection is off for it. It is decided
    /// for each call, so connecting or losing an edge changes the placement without restarting anything.
    /// </summary>
    internal Placement? PlacementOf(int sensorId)
    {
        if (!_options.Enabled || _sensors.GetById(sensorId) is not { Detection.Enabled: true } entry)
            return null;

        return Decide(entry, entry.Detection, Now);
    }

    /// <summary>The placement decision for one camera, from its edge session and its stats.</summary>
    private Placement Decide(SensorCache.Entry sensor, DetectionSpec spec, DateTime now)
    {
        var session = _bridges?.TryGetSession(sensor.Token);
        var edge = session?.Edge;
        // A missing session, edge or capability list counts as not capable. The capability match
        // ignores case.
        var edgeCapable = edge?.Capabilities?.Contains(EdgeCapability, StringComparer.OrdinalIgnoreCase) == true;
        var stats = StatsOf(sensor.Id);
        DateTime? lastEdge;
        lock (stats)
        {
            lastEdge = stats.LastEdgeResultUtc;
        }

        // An edge that announces a longer minimum interval stretches the watchdog window to it.
        var interval = IntervalOf(spec);
        // Only a positive floor longer than the camera's own interval stretches the window. A
        // shorter or zero floor leaves it alone.
        if (edge?.Detector?.MinIntervalSeconds is { } floor && floor > 0 && TimeSpan.FromSeconds(floor) > interval)
            interval = TimeSpan.FromSeconds(floor);

        return Decide(spec.RunOn, edgeCapable, edge?.ConnectedAtUtc, lastEdge, now, interval);
    }

    /// <summary>
    /// A camera's interval is the largest of its own IntervalSeconds, the server's
    /// MinIntervalSeconds and one second. For example, 2 and 5 give 5 s, and 0 and 0 give 1 s. The
    /// one-second floor keeps the watchdog window, the lag test and the pacing away from zero.
    /// </summary>
    internal TimeSpan IntervalOf(DetectionSpec spec) => TimeSpan.FromSeconds(Math.Max(Math.Max(spec.IntervalSeconds, _options.MinIntervalSeconds), 1));

    /// <summary>
    /// After running for <paramref name="run"/>, how long to wait before the next picture so the model
    /// is busy at most <paramref name="maxBusyPercent"/>% of the time (docs/detection.md, section 6.2).
    /// The formula is run ÷ (run + quiet) = busy%. The result is zero at 100% or when nothing ran.
    /// </summary>
    internal static TimeSpan CooldownAfter(TimeSpan run, int maxBusyPercent)
    {
        // Percentages outside 1..100 are pulled in, so 0 acts as 1 and cannot divide by zero. With
        // run 200 ms and 25 %, the quiet is 200 × (100/25 − 1) = 600 ms, and 200 of 800 ms is 25
        // %. At 50 % the quiet equals the run, and at 1 % it is 99 times the run.
        var cap = Math.Clamp(maxBusyPercent, 1, 100);
        return run <= TimeSpan.Zero || cap >= 100
            ? TimeSpan.Zero
            : TimeSpan.FromTicks((long)(run.Ticks * (100.0 / cap - 1)));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            _log.LogInformation("Object detection is switched off (Detection:Enabled=false)");
            return;
        }

        // The loops stop on either the host's stop token or application shutdown, whichever comes
        // first.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _appStopping);
        var ct = linked.Token;

        // The liveness entry is fed by the result worker, which sweep ticks reach at least every
        // SweepInterval even with no pictures.
        _liveness?.Register(LoopName, SweepInterval, LoopImportance.Optional);
        try
        {
            // Restarted, not merely run, when one of them returns while the pipeline is up: it is meant
            // to run for the whole lifespan, so a quiet exit would stop every analysis without anything
            // standing up for it.
            await Task.WhenAll(
                KeepRunningAsync("inference", InferenceLoopAsync, ct),
                KeepRunningAsync("result", ResultLoopAsync, ct),
                KeepRunningAsync("sweep", SweepLoopAsync, ct));
        }
        finally
        {
            _liveness?.Unregister(LoopName);
        }
    }

    /// <summary>
    /// Run a loop until the pipeline stops, starting it again whenever it returns — or dies — by itself.
    /// A 1 s pause keeps a loop that fails the instant it starts from spinning.
    /// </summary>
    private async Task KeepRunningAsync(string name, Func<CancellationToken, Task> loop, CancellationToken ct)
    {
        // Cancellation ends the restart cycle. Any other exception or a plain return restarts the
        // loop after a pause.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await loop(ct);
                if (!ct.IsCancellationRequested)
                    _log.LogError("Object detection: the {Loop} loop ended by itself; starting it again", name);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The host stops.
                break;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Object detection: the {Loop} loop failed; starting it again", name);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
        }
    }

    private async Task InferenceLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var sensorId = await _queue.WaitAsync(ct);

                // The camera may have been deleted or switched off since it queued.
                var sensor = _sensors.GetById(sensorId);
                // A stale queue entry is removed, not taken, so it does not sit in the queue or
                // wake the loop again.
                if (sensor?.Detection is not { Enabled: true } spec)
                {
                    _queue.Remove(sensorId);
                    continue;
                }

                var now = Now;
                // TryTake may decline, for example when the camera's interval has not elapsed. The
                // loop then waits for the next signal.
                if (!_queue.TryTake(sensorId, now, IntervalOf(spec), out var work, out var waited))
                    continue;

                if (!_detector.IsAvailable)
                {
                    // The model stopped being available between queueing and running.
                    Interlocked.Increment(ref _unavailable);
                    continue;
                }

                // The wait is recorded before the run, so a model call that throws still counts
                // toward the camera's lag.
                RecordStart(sensorId, waited);

                var sw = Stopwatch.StartNew();
                try
                {
                    var frame = await _detector.DetectAsync(work.Frame.Jpeg, ct);
                    sw.Stop();
                    Interlocked.Increment(ref _analysedCount);
                    // The sensor row read after waiting replaces the one captured at offer time,
                    // so the result carries current settings.
                    Post(new Analysed(work with { Sensor = sensor }, frame.Items, frame.ModelId, RanOn: "server"));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Interlocked.Increment(ref _failed);
                    // One broken model file breaks every camera; log once a minute with the first
                    // trace, so the signal is there without the flood.
                    if (now - _lastFailureWarnUtc >= WarnInterval)
                    {
                        _lastFailureWarnUtc = now;
                        _log.LogWarning(ex, "Object detection failed for sensor {SensorId}", sensorId);
                    }
                    else
                    {
                        _log.LogDebug(ex, "Object detection failed for sensor {SensorId}", sensorId);
                    }
                }

                // Busy at most MaxBusyPercent of the time, whatever this run cost
                // (docs/detection.md, section 6.2).
                var cooldown = CooldownAfter(sw.Elapsed, _options.MaxBusyPercent);
                // The cooldown also follows a failed run, since sw covers failures too, so a
                // failing model cannot spin at full load.
                if (cooldown > TimeSpan.Zero) await Task.Delay(cooldown, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task ResultLoopAsync(CancellationToken ct)
    {
        try
        {
            // The channel has a single reader, and this is it. Events, stores and the tracker are
            // touched only here, in channel order.
            await foreach (var message in _results.Reader.ReadAllAsync(ct))
            {
                // A failure on one message must not end the loop — it is the only consumer and
                // everything still in the channel waits behind it.
                try
                {
                    switch (message)
                    {
                        case Analysed analysed:
                            await ProcessAsync(analysed);
                            break;
                        default:
                            // The only other message type is SweepTick.
                            await SweepAsync();
                            break;
                    }
                    // The beat comes after a message finishes, so a handler that hangs shows up as
                    // a missing beat.
                    _liveness?.Beat(LoopName);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Processing an object detection result failed");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    /// <summary>Ask the worker for a sweep — scheduled every <see cref="SweepInterval"/> by the timer
    /// loop, and directly by a test that cannot wait that long.</summary>
    internal bool RequestSweep() => _results.Writer.TryWrite(new SweepTick());

    private async Task SweepLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(SweepInterval);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Through the worker, so every event leaves through one writer.
                RequestSweep();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task ProcessAsync(Analysed analysed)
    {
        var work = analysed.Work;
        var sensor = _sensors.GetById(work.Sensor.Id);
        // Results for a camera that was deleted or switched off while its picture was in flight
        // are dropped, and its tracking state goes with them.
        if (sensor?.Detection is not { Enabled: true } spec)
        {
            _tracker.Forget(work.Sensor.Id);
            return;
        }

        var now = Now;
        var filtered = RegionFilter.Apply(analysed.Items, spec);
        var kept = filtered.Select(f => f.Detection).ToList();

        // Only pictures that already have an archive id are stored here. Others are stored only if
        // an event makes ArchiveEvidenceAsync archive them.
        if (work.ImageId is { } imageId)
            StoreSafe(sensor, imageId, analysed.ModelId, kept, now);

        // The live view gets the filter-passing items only, and a `pushed` picture is none of its
        // business.
        if (work.Source != DetectionSource.Pushed)
        {
            _analysed.Set(sensor.Id, work.Frame.Jpeg, work.Frame.Width, work.Frame.Height, work.Frame.CapturedUtc, kept, analysed.ModelId, analysed.RanOn);
            await _snapshotUpdates.NotifyAsync(sensor.TenantId, sensor.Id);
        }

        // This is read before RecordResult so that the gap this very result creates does not yet
        // widen the silence allowance it is judged by.
        var usualGap = UsualGapSeconds(sensor.Id, spec);
        RecordResult(sensor.Id, now, kept.Count, analysed.ModelId, analysed.RanOn, work.RemoteIp);

        // Labels with no detection group are left out of tracking through OfType.
        var change = _tracker.Observe(
            sensor.Id,
            kept.Select(d => DetectionGroups.Of(d.Label)).OfType<DetectionGroup>(),
            spec.ClearAfterSeconds,
            // A pushed picture is never enough to clear on — see the tracker.
            work.Source != DetectionSource.Pushed,
            usualGap);

        if (change.Appeared.Count > 0)
        {
            // Archive once, at the moment detection makes the picture worth keeping, which also gives
            // the webhook an id to link; a picture that is already archived carries its own.
            var ref_ = work.ImageId ?? await ArchiveEvidenceAsync(sensor, work.Frame, analysed.ModelId, kept, now);
            var items = filtered
                .Where(f => DetectionGroups.Of(f.Detection.Label) is { } g && change.Appeared.Contains(g))
                .Select(ToPayloadItem)
                .ToList();
            await RaiseAsync(
                sensor,
                new DetectionEventPayload("detected", analysed.ModelId, change.Appeared, items, ref_, work.Frame.CapturedUtc, analysed.RanOn),
                work.RemoteIp);
        }

        if (change.Cleared.Count > 0)
        {
            var ref_ = work.ImageId ?? await ArchiveEvidenceAsync(sensor, work.Frame, analysed.ModelId, kept, now);
            await RaiseAsync(
                sensor,
                new DetectionEventPayload("cleared", analysed.ModelId, change.Cleared, Array.Empty<DetectionPayloadItem>(), ref_, work.Frame.CapturedUtc, analysed.RanOn),
                work.RemoteIp);
        }
    }

    private async Task SweepAsync()
    {
        // Sweep-driven clears carry no picture. The model, run location and address come from the
        // camera's last result, and the run location defaults to "server".
        foreach (var change in _tracker.Sweep())
        {
            if (_sensors.GetById(change.SensorId) is not { Detection.Enabled: true } sensor) continue;

            CameraStats stats;
            string? model;
            string? ranOn;
            string? remoteIp;
            stats = StatsOf(sensor.Id);
            lock (stats)
            {
                model = stats.LastModelId;
                ranOn = stats.LastRanOn;
                remoteIp = stats.LastRemoteIp;
            }

            await RaiseAsync(
                sensor,
                new DetectionEventPayload("cleared", model, change.Cleared, Array.Empty<DetectionPayloadItem>(), ImageId: null, FrameUtc: Now, RanOn: ranOn ?? "server"),
                remoteIp);
        }

        // Cameras that were deleted or switched off leave no tracker or queue state behind.
        foreach (var id in _tracker.Sensors)
        {
            var detection = _sensors.GetById(id)?.Detection;
            if (detection is not { Enabled: true })
            {
                _tracker.Forget(id);
                _queue.Remove(id);
            }
        }
    }

    private void StoreSafe(SensorCache.Entry sensor, int imageId, string modelId, IReadOnlyList<Detection> items, DateTime now)
    {
        try
        {
            _store.Add(new StoredDetections(imageId, sensor.Id, sensor.TenantId, now, modelId, items));
        }
        catch (Exception ex)
        {
            // Losing the record loses the evidence and nothing else: the live view and the webhook go on.
            _log.LogWarning(ex, "Storing the detections of image {ImageId} (sensor {SensorId}) failed", imageId, sensor.Id);
        }
    }

    private async Task<int?> ArchiveEvidenceAsync(
        SensorCache.Entry sensor, LatestSnapshotCache.Frame frame, string modelId, IReadOnlyList<Detection> items, DateTime now)
    {
        // Resolved lazily, on first use.
        _snapshots ??= _services.GetService<SnapshotIngestService>();
        if (_snapshots is null) return null;

        if (await _snapshots.ArchiveNowAsync(sensor, frame) is { } imageId)
        {
            // An image archived for evidence has its detections stored with it, as an
            // already-archived picture does.
            StoreSafe(sensor, imageId, modelId, items, now);
            return imageId;
        }

        return null;
    }

    private async Task RaiseAsync(SensorCache.Entry sensor, DetectionEventPayload payload, string? remoteIp)
    {
        try
        {
            // The call does not take the pipeline's token, so an event already under way is not
            // cut off by shutdown. Failures are logged, and the worker continues.
            await _events.RaiseAsync(sensor, payload, remoteIp, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Raising {Kind} for sensor {SensorId} failed", payload.Kind, sensor.Id);
        }
    }

    /// <summary>
    /// Scores are rounded to 3 decimals and box corners to 4, which keeps the webhook body short.
    /// </summary>
    private static DetectionPayloadItem ToPayloadItem(FilteredDetection f) =>
        new(f.Detection.Label, Math.Round(f.Detection.Score, 3),
            [Math.Round(f.Detection.X1, 4), Math.Round(f.Detection.Y1, 4), Math.Round(f.Detection.X2, 4), Math.Round(f.Detection.Y2, 4)],
            f.Regions);

    /// <summary>
    /// The static lambda captures nothing. GetOrAdd may build a spare CameraStats under a race, but
    /// only one is kept.
    /// </summary>
    private CameraStats StatsOf(int sensorId) => _stats.GetOrAdd(sensorId, static _ => new CameraStats());

    private void RecordStart(int sensorId, TimeSpan waited)
    {
        var stats = StatsOf(sensorId);
        lock (stats)
        {
            stats.WaitSeconds = Smooth(stats.WaitSeconds, waited.TotalSeconds);
        }
    }

    private void RecordResult(int sensorId, DateTime now, int objectCount, string modelId, string ranOn, string? remoteIp)
    {
        var stats = StatsOf(sensorId);
        lock (stats)
        {
            if (stats.LastAnalysedUtc is { } previous)
            {
                var gap = (now - previous).TotalSeconds;
                // A stall is not a slowdown: counting one in would teach the camera that the
                // server is always this slow and pace it out after the server has recovered.
                stats.GapSeconds = stats.GapSeconds is { } usual && gap >= 10 * Math.Max(usual, 1)
                    ? gap
                    : Smooth(stats.GapSeconds, gap);
            }

            stats.LastAnalysedUtc = now;
            stats.LastObjectCount = objectCount;
            stats.LastModelId = modelId;
            stats.LastRanOn = ranOn;
            stats.LastRemoteIp = remoteIp;
        }
    }

    /// <summary>
    /// This is an exponential average weighting the old value 0.7 and the new sample 0.3. For
    /// example, 10 and 20 give 13. A null or zero average takes the sample as it is, so the first
    /// measurement is not diluted toward zero.
    /// </summary>
    private static double Smooth(double? average, double sample) =>
        average is { } value and not 0 ? value * 0.7 + sample * 0.3 : sample;

    /// <summary>
    /// The gap between results the event stream may be silent across: the camera's work interval
    /// (floored at one second) or the usual gap, whichever is longer. A server that has slowed down
    /// then cannot read as silence about objects that are still there.
    /// </summary>
    private double UsualGapSeconds(int sensorId, DetectionSpec spec)
    {
        var stats = StatsOf(sensorId);
        double? gap;
        lock (stats)
        {
            gap = stats.GapSeconds;
        }

        // With no gap recorded yet, the interval alone applies.
        return Math.Max(IntervalOf(spec).TotalSeconds, gap ?? 0);
    }

    public DetectorStatus Detector => _detector.Status;

    public CameraDetectionStatus? ForSensor(int sensorId)
    {
        if (_sensors.GetById(sensorId) is not { } entry) return null;

        var stats = StatsOf(sensorId);
        DateTime? lastAt;
        int lastCount;
        double? usualGap;
        lock (stats)
        {
            lastAt = stats.LastAnalysedUtc;
            lastCount = stats.LastObjectCount;
            usualGap = stats.GapSeconds;
        }

        // Whether the camera's connected edge announces detection at all.
        var edgeStreaming = _bridges?.TryGetSession(entry.Token)?.EdgeHas(EdgeCapability) ?? false;

        if (!_options.Enabled)
            return new CameraDetectionStatus("off", 0, lastAt, lastCount, edgeStreaming, "Object detection is switched off on this server (Detection:Enabled).");

        if (entry.Detection is not { Enabled: true } spec)
            return new CameraDetectionStatus("off", 0, lastAt, lastCount, edgeStreaming, null);

        var interval = IntervalOf(spec).TotalSeconds;
        var placement = Decide(entry, spec, Now);

        // An unavailable model never runs the queue, whatever it says — say why rather than silence.
        var notice = placement.Note;
        // The model notice replaces any placement note, but only when the server is the one that
        // should be running.
        if (placement.ServerRuns && !_detector.IsAvailable)
            notice = _detector.Status.Error is { Length: > 0 } error
                ? $"The detection model is not loaded: {error}"
                : "The detection model is not loaded.";

        return new CameraDetectionStatus(
            placement.RunsOn,
            Math.Max(interval, usualGap ?? 0),
            lastAt,
            lastCount,
            edgeStreaming,
            notice);
    }

    public (int Queued, long Analysed, long Failed, long Superseded, long DroppedStored, long DroppedResults, long Unavailable, long IgnoredEdge) Counters =>
        (_queue.Pending,
            Interlocked.Read(ref _analysedCount),
            Interlocked.Read(ref _failed),
            _queue.Superseded,
            _queue.DroppedStored,
            Interlocked.Read(ref _droppedResults),
            Interlocked.Read(ref _unavailable),
            Interlocked.Read(ref _ignoredEdge));

    /// <summary>
    /// Whether the feature is on at all — for a caller-facing flag in the status document, where
    /// <see cref="Detector"/> deliberately carries this server's own state only.
    /// </summary>
    public bool Enabled => _options.Enabled;

    /// <summary>
    /// Whether the camera is far enough behind its schedule to shed work (docs/detection.md, section
    /// 11.6). It is, once it has waited for <see cref="LagIntervals"/> intervals. Two waits count: the
    /// smoothed wait of past analyses, and how long the picture now in the queue has waited.
    /// </summary>
    internal bool IsLagging(int sensorId)
    {
        if (_sensors.GetById(sensorId)?.Detection is not { Enabled: true } spec) return false;

        var interval = IntervalOf(spec).TotalSeconds;
        var stats = StatsOf(sensorId);
        double waited;
        lock (stats)
        {
            waited = stats.WaitSeconds;
        }

        // The larger of the smoothed past wait and the current picture's wait is used, so a
        // picture stuck now counts before any analysis has finished to update the average.
        waited = Math.Max(waited, _queue.WaitingFor(sensorId, Now).TotalSeconds);
        // This equals waited > 2 × interval. For example, with a 10 s interval, 21 s of waiting
        // gives 31 > 30 and the camera is lagging, while 20 s gives exactly 30 and it is not.
        return interval + waited > LagIntervals * interval;
    }

    private sealed class CameraStats
    {
        public DateTime? LastAnalysedUtc;
        public int LastObjectCount;

        /// <summary>
        /// The smoothed gap between results, in seconds, or <c>null</c> before there were two.
        /// </summary>
        public double? GapSeconds;

        /// <summary>
        /// The smoothed time, in seconds, analyses waited in the queue before they ran.
        /// </summary>
        public double WaitSeconds;

        /// <summary>
        /// When an edge last sent a result, or <c>null</c>. This is the watchdog's clock, kept apart from
        /// <see cref="LastAnalysedUtc"/>, which the server's own runs set too.
        /// </summary>
        public DateTime? LastEdgeResultUtc;

        public string? LastModelId;
        public string? LastRanOn;
        public string? LastRemoteIp;
    }

    /// <summary>
    /// Where a camera's model runs and why — the state the status route and the logs show
    /// (docs/detection.md, sections 9 and 11.4).
    /// </summary>
    public sealed record Placement(bool ServerRuns, string RunsOn, string? Note);

    private abstract record Message;

    private sealed record Analysed(
        DetectionWork Work,
        IReadOnlyList<Detection> Items,
        string ModelId,
        string RanOn) : Message;

    private sealed record SweepTick : Message;
}
