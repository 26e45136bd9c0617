using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Runs the RF-DETR model: a FIFO queue of at most <see cref="QueueCapacity"/> frames and one
/// dedicated inference thread.
///
/// Cancelling a request before it runs removes it; cancelling it <em>while</em> it runs abandons the
/// result but lets inference finish, because a <c>Run</c> in flight cannot be stopped. <see cref="Dispose"/>
/// whilst a request is in flight is guarded by <c>_runLock</c>, so the runtime is never released
/// under it.
/// </summary>
public sealed class RfDetrDetector : IObjectDetector, IDisposable
{
    public const int QueueCapacity = 16;

    private readonly DetectionOptions _options;
    private readonly string _dataDir;
    private readonly string? _developmentRoot;
    private readonly ILogger _log;
    private readonly float _scoreFloor;

    public RfDetrDetector(
        IOptions<DetectionOptions> options,
        IConfiguration config,
        IHostEnvironment env,
        ILogger<RfDetrDetector> log)
        : this(options.Value, DataPaths.DataDirFrom(config, env.ContentRootPath),
            env.IsDevelopment() ? env.ContentRootPath : null, log)
    {
    }

    /// <summary>Constructs the detector from the already‑bound options instead of the DI objects (tests, tooling).</summary>
    public RfDetrDetector(DetectionOptions options, string dataDir, string? developmentRoot, ILogger log, float scoreFloor = 0.25f)
    {
        _options = options;
        _dataDir = dataDir;
        _developmentRoot = developmentRoot;
        _log = log;
        _scoreFloor = scoreFloor;
    }

    private readonly Channel<Request> _queue = Channel.CreateBounded<Request>(new BoundedChannelOptions(QueueCapacity)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<bool> _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Lock _runLock = new();
    private readonly TimingRing _timings = new(100);

    private Thread? _thread;
    private int _started;
    private volatile RfDetrEngine? _engine;
    private volatile bool _stopping;
    private volatile string? _error;
    private bool _disposed;

    public bool IsAvailable => _engine is not null && !_stopping;
    public string ModelId => _engine?.ModelId ?? "";
    public IReadOnlyList<string> Classes => _engine?.Classes ?? [];

    public DetectorStatus Status
    {
        get
        {
            var e = _engine;
            var (avg, p95) = _timings.Summary();
            return new DetectorStatus(e is not null, e?.ModelId, e?.Provider, _error,
                e?.FallbackReason, avg, p95);
        }
    }

    /// <summary>Completes once the model has been tried (with whether it loaded). Awaiting it never throws.</summary>
    public Task<bool> Loaded => _loaded.Task;

    /// <summary>The located model (sidecar + weights), or <c>null</c> before it has been located or when none exists.</summary>
    public LocatedModel? Model => _engine?.Model;

    public void Start()
    {
        if (!_options.Enabled)
        {
            _error = "Object detection is switched off (Detection:Enabled=false).";
            if (_loaded.TrySetResult(false))
                _log.LogInformation("Object detection is switched off (Detection:Enabled=false); no model is loaded.");
            return;
        }
        // Only the first call starts the thread; a later call, or one after Stop, does nothing, so
        // at most one inference thread ever exists.
        if (Interlocked.Exchange(ref _started, 1) == 1 || _stopping) return;
        _thread = new Thread(InferenceLoop) { IsBackground = true, Name = "Detection inference" };
        _thread.Start();
    }

    /// <summary>Detects objects in one JPEG of any size.</summary>
    public async Task<DetectionFrame> DetectAsync(ReadOnlyMemory<byte> jpeg, CancellationToken ct = default)
    {
        if (!IsAvailable)
            throw new InvalidOperationException("No detection model is loaded.");

        var request = new Request(jpeg, ct);
        try
        {
            // TryWrite succeeds at once while fewer than 16 frames wait; only a full queue falls
            // back to an awaited write that the caller's token can cancel.
            if (!_queue.Writer.TryWrite(request))
                await _queue.Writer.WriteAsync(request, ct);
        }
        catch (ChannelClosedException)
        {
            // The request never reached the queue, so its cancellation registration is released
            // here and nothing else will touch it.
            request.Dispose();
            throw new InvalidOperationException("The detector is stopping.");
        }
        catch (OperationCanceledException) { request.Dispose(); throw; }

        // Completes with the frame, the caller's cancellation, a failure, or "The detector
        // stopped." when the request is abandoned.
        return await request.Task;
    }

    // --- the single inference thread -------------------------------------

    private void InferenceLoop()
    {
        RfDetrEngine? engine;
        try
        {
            // Priority is lowered before the model loads so that loading as well as inference runs
            // below request-handling threads.
            var priorityNote = InferenceThreadPriority.LowerCurrentThread(_log);
            var started = Stopwatch.GetTimestamp();
            var located = ModelLocator.Locate(_options, _dataDir, _developmentRoot, _log, out var problem);
            if (located is null)
            {
                _error = problem;
                _log.LogWarning("Object detection is unavailable: {Problem}", problem);
                _loaded.TrySetResult(false);
                return;
            }

            engine = RfDetrEngine.Load(located, _options, _log, _scoreFloor);
            var onnx = InferenceThreadPriority.LowerOnnxRuntimeThreads(_log);
            _log.LogInformation(
                "Detection model {Model} ({Source}, {Width}×{Height}) loaded on {Provider} in {Ms:F0} ms; ONNX Runtime {Version}, {Threads} intra-op threads, inference thread {Priority}{Lowered}.",
                engine.ModelId, located.Source, engine.InputWidth, engine.InputHeight, engine.Provider,
                Stopwatch.GetElapsedTime(started).TotalMilliseconds, engine.NativeVersion, engine.IntraOpThreads,
                priorityNote, onnx > 0 ? $" ({onnx} pool threads lowered)" : "");
        }
        // For a static-initialisation failure the useful detail is the inner exception — say so
        // rather than surfacing the outer wrapper's bare message.
        catch (Exception ex)
        {
            // For a TypeInitializationException the inner message is stored when there is one;
            // otherwise the exception's own message is used.
            _error = (ex is TypeInitializationException ? ex.InnerException : null)?.Message ?? ex.Message;
            _log.LogError(ex, "The detection model could not be loaded; object detection is unavailable.");
            _loaded.TrySetResult(false);
            return;
        }

        // The engine is published only under the run lock, so a Dispose that ran during loading is
        // seen here and the new engine is released instead of leaked.
        using (_runLock.EnterScope())
        {
            if (_disposed || _stopping)
            {
                engine.Dispose();
                _loaded.TrySetResult(false);
                return;
            }
            _engine = engine;
        }
        // Set after publication, so anyone awaiting Loaded with true already sees IsAvailable.
        _loaded.TrySetResult(true);

        var reader = _queue.Reader;
        try
        {
            // WaitToReadAsync returns false once the writer completes, which ends this loop.
            while (reader.WaitToReadAsync(_stop.Token).AsTask().GetAwaiter().GetResult())
            {
                while (reader.TryRead(out var request))
                {
                    // False means the caller cancelled while queued; its task is already
                    // cancelled, so it is skipped without running.
                    if (!request.TryStart())
                        continue;
                    try
                    {
                        DetectionFrame frame;
                        // Holding the lock for the whole Run is what makes Dispose wait instead of
                        // freeing the session under a running inference.
                        using (_runLock.EnterScope())
                        {
                            if (_disposed || _stopping)
                            {
                                request.Abandon();
                                // Leaving the lock scope and the try through continue still
                                // releases the lock; the next queued request is then abandoned the
                                // same way.
                                continue;
                            }
                            frame = engine.Run(request.Jpeg);
                        }
                        // Only successful runs feed the timing statistics; failed and abandoned
                        // frames do not.
                        _timings.Add(frame.InferenceMs);
                        request.Complete(frame);
                    }
                    catch (InvalidDataException bad)
                    {
                        // A bad frame is the caller's problem, not a broken detector.
                        request.Fail(bad);
                    }
                    catch (Exception ex)
                    {
                        // Only unexpected failures are logged; bad input goes back to the caller
                        // without a log entry.
                        _log.LogWarning(ex, "Inference failed.");
                        request.Fail(new InvalidOperationException("Inference failed: " + ex.Message, ex));
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // An unexpected failure must not become a silently dead detector.
            _error = ex.Message;
            _log.LogError(ex, "The detection thread failed; object detection is unavailable until restart.");
            // After a loop failure IsAvailable turns false, so new callers are refused rather than
            // left queued with no reader.
            _stopping = true;
        }
        finally
        {
            // Whatever is still queued when the loop ends is abandoned.
            while (reader.TryRead(out var leftover))
                leftover.Abandon();
        }
    }

    // --- stop / dispose --------------------------------------------------

    public void Stop()
    {
        // Set first so IsAvailable turns false before the writer completes, and new callers get
        // the "not loaded" error.
        _stopping = true;
        _queue.Writer.TryComplete();
        if (!_stop.IsCancellationRequested)
            _stop.Cancel();
        // Releases anyone awaiting Loaded if Stop comes before the model finishes loading; a
        // result already set is kept.
        _loaded.TrySetResult(false);
    }

    public void Dispose()
    {
        Stop();
        // The lock is held across a whole Run, so taking it here waits for a run in flight
        // before the runtime is released.
        using (_runLock.EnterScope())
        {
            // A second Dispose returns here, but Stop above has already run again, which is
            // harmless.
            if (_disposed)
                return;
            _disposed = true;
            _engine?.Dispose();
            _engine = null;
        }
        // The join is bounded at 5 seconds so a hung load cannot block shutdown indefinitely; the
        // thread is a background thread.
        _thread?.Join(TimeSpan.FromSeconds(5));
        _stop.Dispose();
    }

    // --- one outstanding request -----------------------------------------

    private sealed class Request : IDisposable
    {
        /// <summary>
        /// State moves only forward: Queued to Running to Done, or Queued straight to Done on
        /// cancellation.
        /// </summary>
        private const int Queued = 0, Running = 1, Done = 2;
        private readonly CancellationToken _ct;
        private readonly CancellationTokenRegistration _registration;
        private int _state = Queued;
        private readonly TaskCompletionSource<DetectionFrame> _tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Request(ReadOnlyMemory<byte> jpeg, CancellationToken ct)
        {
            Jpeg = jpeg;
            _ct = ct;
            if (ct.CanBeCanceled)
                _registration = ct.Register(static s => ((Request)s!).CancelIfQueued(), this);
        }

        public ReadOnlyMemory<byte> Jpeg { get; }
        public Task<DetectionFrame> Task => _tcs.Task;

        /// <summary>Inference thread only: take the request, unless it was cancelled. After this, the
        /// run is finished even if cancellation arrives mid-run.</summary>
        public bool TryStart() => Interlocked.CompareExchange(ref _state, Running, Queued) == Queued;

        private void CancelIfQueued()
        {
            // The compare-exchange lets cancellation win only while queued; once TryStart has
            // taken the request, the callback does nothing.
            if (Interlocked.CompareExchange(ref _state, Done, Queued) == Queued)
                _tcs.TrySetCanceled(_ct);
        }

        public void Complete(DetectionFrame frame)
        {
            Volatile.Write(ref _state, Done);
            Dispose();
            // A run that was cancelled mid-flight still ends as cancelled, so the caller never
            // sees a result it gave up on.
            if (_ct.IsCancellationRequested) _tcs.TrySetCanceled(_ct);
            else _tcs.TrySetResult(frame);
        }

        public void Fail(Exception ex)
        {
            Volatile.Write(ref _state, Done);
            Dispose();
            _tcs.TrySetException(ex);
        }

        public void Abandon()
        {
            // Abandon can follow a cancellation callback, so TrySetException leaves an
            // already-cancelled task untouched.
            Interlocked.Exchange(ref _state, Done);
            Dispose();
            _tcs.TrySetException(new InvalidOperationException("The detector stopped."));
        }

        public void Dispose() => _registration.Dispose();
    }

    // --- detection-time statistics ---------------------------------------

    /// <summary>
    /// The most recent per-frame inference times, summarised as average and 95th percentile.
    /// </summary>
    internal sealed class TimingRing
    {
        private readonly double[] _values;
        private readonly Lock _lock;
        private int _count;
        private int _next;

        public TimingRing(int capacity)
        {
            _values = new double[capacity];
            _lock = new Lock();
        }

        public void Add(double ms)
        {
            using var _ = _lock.EnterScope();
            _values[_next] = ms;
            // The ring overwrites the oldest entry once full; with capacity 100 the summary covers
            // at most the last 100 frames.
            _next = (_next + 1) % _values.Length;
            if (_count < _values.Length) _count++;
        }

        public (double AverageMs, double P95Ms) Summary()
        {
            double[] snapshot;
            using (_lock.EnterScope())
            {
                if (_count == 0) return (0, 0);
                // Until the ring fills, only the first _count slots hold values; once it is full,
                // order does not matter because the copy is sorted.
                snapshot = _values[.._count];
            }
            Array.Sort(snapshot);
            // Nearest-rank percentile: with 100 values the index is ceil(95) − 1 = 94, so the 95th
            // smallest; with 1 value it is that value.
            var p95 = snapshot[Math.Min(snapshot.Length - 1, (int)Math.Ceiling(0.95 * snapshot.Length) - 1)];
            return (snapshot.Average(), p95);
        }
    }
}
