using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Cyrerix.Services.Detection;

namespace Cyrerix.Edge;

/// <summary>
/// Analyses a camera's snapshots on the edge, one at a time and at most once
/// per configured interval, and sends each analysed snapshot with its
/// detections. Snapshots that are not analysed, or whose analysis fails, are
/// sent plain. Configured by the server.
/// </summary>
internal sealed class EdgeDetectionRunner
{
    /// <summary>
    /// Largest slack allowed before the interval has fully passed, capped at a
    /// tenth of the interval, so a slightly early snapshot is still claimed.
    /// </summary>
    private static readonly TimeSpan MaxTolerance = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// At most one warning per this interval for failed analyses, with the
    /// others at debug.
    /// </summary>
    private static readonly TimeSpan WarnInterval = TimeSpan.FromMinutes(1);

    private readonly object _gate = new();
    private readonly Guid _token;
    private readonly IObjectDetector _detector;
    private readonly int _minIntervalSeconds;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly EdgeState? _state;

    private EdgeDetectionConfig? _config;
    private bool _inFlight;
    private long? _lastClaim;
    private DateTime _lastWarnUtc = DateTime.MinValue;

    // Counters published to the edge state.
    private long _analysed, _failures;
    private double _averageMs;
    private DateTime? _lastAnalysedUtc;
    private int _lastObjects;
    private string? _lastError;
    private DateTime? _lastErrorUtc;

    public EdgeDetectionRunner(Guid token, IObjectDetector detector, int minIntervalSeconds,
        TimeProvider time, ILogger log, EdgeState? state = null)
    {
        _token = token;
        _detector = detector;
        // Raised to at least one second, and IntervalOf never goes below this, so a zero or
        // negative server interval cannot make every snapshot analysed.
        _minIntervalSeconds = Math.Max(1, minIntervalSeconds);
        _time = time;
        _log = log;
        _state = state;
    }

    /// <summary>
    /// Applies the server's configuration; <see langword="null" /> or a
    /// disabled one turns detection off.
    /// </summary>
    public void Configure(EdgeDetectionConfig? config)
    {
        EdgeDetectionConfig? before, after;
        lock (_gate)
        {
            before = _config;
            // A disabled configuration is stored as null, so every other check only needs a null
            // test.
            after = _config = config is { Enabled: true } ? config : null;
        }

        // Called on every enabled configuration, not only on changes; the start happens outside
        // the lock.
        if (after is not null && _detector is RfDetrDetector rf)
            rf.Start();

        // Reference comparison: a new but equal configuration object is still logged.
        if (before != after)
            if (after is null)
                _log.LogInformation("[{Token}] Edge detection off.", Short);
            else if (!_detector.IsAvailable && _detector.Status.Error is null)
                _log.LogInformation("[{Token}] The server asks this edge to analyse snapshots; loading the detection model (snapshots are sent plain until it is ready).", Short);
            else if (!_detector.IsAvailable)
                _log.LogWarning("[{Token}] The server asks this edge to analyse snapshots, but no detection model is loaded ({Error}); snapshots are sent plain and the server analyses them.", Short, _detector.Status.Error);
            else
                _log.LogInformation("[{Token}] Edge detection on: one snapshot per {Interval:0.#} s, minimum score {MinScore:0.##}.", Short, IntervalOf(after).TotalSeconds, after.MinScore);

        PublishState();
    }

    /// <summary>Whether there is a model and an accepted configuration to run it under.</summary>
    public bool Active
    {
        get { lock (_gate) return _config is not null && _detector.IsAvailable; }
    }

    /// <summary>
    /// Called with a freshly captured snapshot. When no analysis is due, the
    /// image is offered plain at once; otherwise it is analysed in the
    /// background and offered with its detections.
    /// <para>Returns the background task, or <see langword="null" /> when the
    /// snapshot was offered plain. A failed analysis goes on as a plain
    /// frame.</para>
    /// </summary>
    public System.Threading.Tasks.Task? OnSnapshot(byte[] jpeg, LatestWinsSender sender)
    {
        // Snapshots not claimed go out plain immediately instead of waiting on the model.
        if (!TryClaim(out var config, out var captured))
        {
            sender.Offer(jpeg);
            return null;
        }

        return System.Threading.Tasks.Task.Run(() => AnalyseAndSendAsync(jpeg, config!, captured, sender));
    }

    /// <summary>
    /// Claims this snapshot for analysis when detection is configured, the
    /// model is available, nothing is in flight and the interval, less a small
    /// tolerance, has passed since the last claim. The snapshot is analysed
    /// under the configuration read here.
    /// </summary>
    private bool TryClaim(out EdgeDetectionConfig? config, out long captured)
    {
        // Read before taking the lock so the claim time and the frame's age count from capture,
        // not from lock contention.
        captured = _time.GetTimestamp();
        lock (_gate)
        {
            config = _config;
            if (_config is null || _inFlight || !_detector.IsAvailable)
                return false;

            var interval = IntervalOf(_config);
            // The tolerance is a tenth of the interval capped at 500 ms: a 2 s interval allows
            // claims after 1.8 s, a 30 s interval after 29.5 s.
            var tolerance = TimeSpan.FromTicks(Math.Min(MaxTolerance.Ticks, interval.Ticks / 10));
            // The first snapshot after start has no last claim and is always claimable.
            if (_lastClaim is { } last && _time.GetElapsedTime(last, captured) < interval - tolerance)
                return false;

            // Set under the same lock as the checks so two snapshots cannot both be claimed;
            // cleared only in the finally of the analysis.
            _inFlight = true;
            _lastClaim = captured;
            return true;
        }
    }

    private async System.Threading.Tasks.Task AnalyseAndSendAsync(byte[] jpeg, EdgeDetectionConfig config,
        long captured, LatestWinsSender sender)
    {
        try
        {
            var started = _time.GetTimestamp();
            var frame = await _detector.DetectAsync(jpeg).ConfigureAwait(false);

            // The model's own timing when it reports one, otherwise the call's wall-clock.
            var ms = frame.InferenceMs > 0 ? frame.InferenceMs : _time.GetElapsedTime(started).TotalMilliseconds;
            // Filtered with the configuration captured at claim time, so a later Configure does
            // not affect an analysis in progress.
            var items = frame.Items.Where(d => d.Score >= config.MinScore).ToList();
            var modelId = string.IsNullOrEmpty(frame.ModelId) ? _detector.ModelId : frame.ModelId;
            RecordSuccess(ms, items.Count);
            // The frame is built lazily by the sender, so the age is measured when the frame is
            // actually produced.
            sender.OfferAnalysed(() => EdgeDetectionCodec.Frame(
                new EdgeDetectionHeader(AgeMs(captured), modelId, items), jpeg));
        }
        catch (Exception ex)
        {
            RecordFailure(ex);
            // Any failure, including a bad JPEG in Frame, falls back to sending the original image
            // plain.
            sender.Offer(jpeg);
        }
        finally
        {
            lock (_gate)
                _inFlight = false;
        }
    }

    private int AgeMs(long captured) =>
        (int)Math.Clamp(_time.GetElapsedTime(captured).TotalMilliseconds, 0, EdgeDetectionCodec.MaxAgeMs);

    private TimeSpan IntervalOf(EdgeDetectionConfig config) =>
        TimeSpan.FromSeconds(Math.Max(config.IntervalSeconds, _minIntervalSeconds));

    private void RecordSuccess(double ms, int objects)
    {
        lock (_gate)
        {
            _analysed++;
            // A running mean over the first 20 results, then an exponential average with weight
            // 1/20 per new value.
            _averageMs = _analysed == 1 ? ms : _averageMs + (ms - _averageMs) / Math.Min(_analysed, 20);
            _lastAnalysedUtc = _time.GetUtcNow().UtcDateTime;
            _lastObjects = objects;
        }
        PublishState();
    }

    private void RecordFailure(Exception ex)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        bool warn;
        long failures;
        lock (_gate)
        {
            failures = ++_failures;
            _lastError = ex.Message;
            _lastErrorUtc = now;
            // Starting at DateTime.MinValue makes the first failure always warn.
            warn = now - _lastWarnUtc >= WarnInterval;
            if (warn)
                _lastWarnUtc = now;
        }

        if (warn)
            _log.LogWarning(ex, "[{Token}] Snapshot analysis failed ({Failures} failures so far); the frame is sent without detections.", Short, failures);
        else
            _log.LogDebug(ex, "[{Token}] Snapshot analysis failed.", Short);
        PublishState();
    }

    private void PublishState()
    {
        if (_state is null)
            return;

        EdgeState.CameraDetection snapshot;
        // Built under the lock so the published counters are a consistent set; SetDetection runs
        // outside it.
        lock (_gate)
            snapshot = new EdgeState.CameraDetection(
                Requested: _config is not null,
                Running: _config is not null && _detector.IsAvailable,
                IntervalSeconds: _config is { } c ? IntervalOf(c).TotalSeconds : null,
                MinScore: _config?.MinScore,
                Analysed: _analysed,
                AverageMs: Math.Round(_averageMs, 1),
                LastAnalysedUtc: _lastAnalysedUtc,
                LastObjectCount: _lastObjects,
                Failures: _failures,
                LastError: _lastError,
                LastErrorUtc: _lastErrorUtc);
        _state.SetDetection(_token, snapshot);
    }

    private string Short => _token.ToString()[..8];
}
