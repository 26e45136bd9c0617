using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Cyrerix.Edge;
using Cyrerix.Models;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Records camera clips.
/// <para>
/// A camera streaming to this server is captured through a <see cref="ILocalClipCameras">local
/// clip tap</see>; a camera behind an edge gets a clip command, and the edge uploads the video
/// (<see cref="ClipRecorder.ClaimUpload"/>). Either way, when the capture ends the server remuxes
/// it into an MP4 and commits the clip.
/// </para>
/// <para>
/// Starts and edge extensions run one at a time on the recorder's work queue; finishes (remux
/// and store) run one at a time on its finish queue.
/// All mutable state — the per-job state flags, the active-camera index, the claim flag
/// and the job map — is read and written under <see cref="_lock"/>; nothing awaits while holding it.
/// At most <see cref="MaxConcurrentClips"/> jobs are tracked at once.
/// </para>
/// </summary>
public sealed class ClipRecorder : BackgroundService, IClipRecorder
{
    /// <summary>Hard ceiling on simultaneously tracked jobs; further requests are rejected with a clear note.</summary>
    internal const int MaxConcurrentClips = 8;

    /// <summary>How long after the clip command the edge's upload must have started.</summary>
    internal static readonly TimeSpan UploadStartTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long past the clip's own span an upload may run before its camera's slot is freed for later requests.</summary>
    internal static readonly TimeSpan UploadEndGrace = TimeSpan.FromSeconds(120);

    private static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(1);

    private readonly IClipStore _store;
    private readonly IClipFileStore _files;
    private readonly IClipRemuxer _remuxer;
    private readonly ClipUpdateService _updates;
    private readonly SensorCache _sensors;
    private readonly IOptions<ClipsOptions> _options;
    private readonly ILogger<ClipRecorder> _log;
    private readonly TimeProvider _time;
    private readonly ILocalClipCameras? _localCameras;
    private readonly IEdgeClipLink? _edges;
    private readonly SemaphoreSlim _requestGate = new(1, 1);

    private readonly object _lock = new();
    /// <summary>
    /// A job stays here until its finish completes, even after it leaves _active.
    /// </summary>
    private readonly Dictionary<int, Job> _jobs = new(); // clip id -> job
    /// <summary>
    /// Holds at most one capturing job per camera. A finishing or overdue job is no longer here.
    /// </summary>
    private readonly Dictionary<int, Job> _active = new(); // camera id -> its capturing job

    // Starts and edge extensions, handled in order by ExecuteAsync.
    private readonly Channel<Work> _work = Channel.CreateUnbounded<Work>(new UnboundedChannelOptions { SingleReader = true });

    // Ended captures, remuxed and stored one at a time by FinishLoopAsync.
    private readonly Channel<FinishWork> _finish = Channel.CreateUnbounded<FinishWork>(new UnboundedChannelOptions { SingleReader = true });
    private readonly List<Task> _pumps = [];

    public ClipRecorder(
        IClipStore store,
        IClipFileStore files,
        IClipRemuxer remuxer,
        ClipUpdateService updates,
        SensorCache sensors,
        IOptions<ClipsOptions> options,
        ILogger<ClipRecorder> log,
        TimeProvider? time = null,
        ILocalClipCameras? localCameras = null,
        IEdgeClipLink? edges = null)
    {
        _store = store;
        _files = files;
        _remuxer = remuxer;
        _updates = updates;
        _sensors = sensors;
        _options = options;
        _log = log;
        _time = time ?? TimeProvider.System;
        _localCameras = localCameras;
        _edges = edges;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>Jobs currently tracked (capturing or finishing).</summary>
    internal int JobCount { get { lock (_lock) return _jobs.Count; } }

    /// <summary>
    /// Edge uploads use the same capture path as local taps, so finishing and recovery treat both
    /// alike.
    /// </summary>
    private string TsPath(int id) => Path.Combine(_files.WorkDirectory, id + ".ts");
    private string Mp4Path(int id) => Path.Combine(_files.WorkDirectory, id + ".mp4");

    public async Task<int?> RequestAsync(ClipRequest request, CancellationToken ct = default)
    {
        var options = _options.Value;
        if (!options.Enabled)
        {
            return null;
        }

        var camera = request.Camera;
        var start = request.TriggerUtc - request.PreRoll;
        var end = request.TriggerUtc + request.PostRoll;

        // The gate makes the extend check, the capacity check in Decide, the store insert and the
        // job registration one step per request. Without it, two requests for the same camera
        // could both miss TryExtend and open two clips, or both pass the MaxConcurrentClips check.
        // RecoverAsync takes the same gate.
        await _requestGate.WaitAsync(ct);
        try
        {
            // A request overlapping the camera's clip in the capturing state joins it: the
            // new end extends a server capture's running tap, or the command to a running
            // edge's clip.
            if (TryExtend(camera.Id, start, end) is { } joined)
            {
                return joined;
            }

            var (status, source, note) = Decide(camera.Token, options);
            // Example: trigger 12:00:00, pre-roll 10 s, post-roll 20 s, MaxClip 60 s gives start
            // 11:59:50, end 12:00:20 and cap 12:00:50. Later extensions are clamped to the same
            // cap.
            var cap = start + options.MaxClip;
            if (end > cap)
            {
                end = cap;
            }

            var clip = await _store.CreateAsync(new CameraClip
            {
                TenantId = camera.TenantId,
                SensorId = camera.Id,
                Status = status,
                Source = source,
                RequestedStartUtc = start,
                RequestedEndUtc = end,
                PosterImageId = request.PosterImageId,
                Note = note,
                CreatedAt = Now,
                CompletedAt = status != ClipStatus.Recording ? Now : null,
            }, ct);

            if (status != ClipStatus.Recording)
            {
                LogNotRecorded(clip.Id, camera.Id, status, note);
                await _updates.NotifyAsync(camera.TenantId, clip.Id);
                return clip.Id;
            }

            var job = new Job(clip.Id, camera.TenantId, camera.Id, camera.Token, source, start, end, cap, request.Reason);
            // The job is registered in both maps before its start is queued, so StartWork and any
            // joining request always find it.
            lock (_lock)
            {
                _jobs[job.Id] = job;
                _active[camera.Id] = job;
            }

            _work.Writer.TryWrite(new StartWork(job));
            return clip.Id;
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>
    /// The end of a new clip request: when a clip of this camera is still in its capturing
    /// state and the new span starts no later than that clip's end, the clip is extended to
    /// the later end and its id returned (null when no active clip overlaps). A server
    /// capture's tap is extended; an edge clip gets an extension command.
    /// </summary>
    private int? TryExtend(int sensorId, DateTime start, DateTime end)
    {
        lock (_lock)
        {
            // A span that starts exactly at the clip's current end still joins. One that starts
            // later gets its own clip.
            if (!_active.TryGetValue(sensorId, out var job) || job.State != JobState.Capturing || start > job.EndUtc)
            {
                return null;
            }
            if (job.Tap is { Outcome: not ClipTapOutcome.Complete }
                || (job.Source == ClipSource.Edge && Now >= job.EndUtc))
            {
                // A tap that already stopped, or an edge clip past its end, cannot be
                // extended: the request gets a clip of its own.
                return null;
            }

            // The end never moves earlier and never past the cap. Example: end 12:00:20, cap
            // 12:00:50, a request ending 12:01:10 moves the end to 12:00:50. An equal end has
            // nothing to send.
            var newEnd = end > job.EndUtc ? end : job.EndUtc;
            if (newEnd > job.CapUtc)
            {
                newEnd = job.CapUtc;
            }
            if (newEnd == job.EndUtc)
            {
                return job.Id;
            }

            job.EndUtc = newEnd;
            // The tap gets the remaining time from now, never negative.
            job.Tap?.ExtendTo(NonNegative(newEnd - Now));
            if (job.Source == ClipSource.Edge)
            {
                // Queued on the same ordered work channel as the start, so the extension never
                // goes out before its start command.
                _work.Writer.TryWrite(new ExtendEdgeWork(job));
            }
            return job.Id;
        }
    }

    private (ClipStatus Status, ClipSource Source, string? Note) Decide(Guid token, ClipsOptions options)
    {
        var isLocal = _localCameras?.Find(token) is not null;
        var probe = isLocal ? null : _edges?.Probe(token);
        // A failed or unavailable clip still records a source. A camera with no local tap and no
        // connected edge counts as local.
        var source = isLocal || probe is null || probe.Readiness == EdgeClipReadiness.NotConnected ? ClipSource.Local : ClipSource.Edge;
        if (_files.AvailableFreeBytes is { } free && free < options.MinFreeBytes)
        {
            return (ClipStatus.Failed, source, "not enough free disk space");
        }

        lock (_lock)
        {
            // This counts finishing jobs too. The count stays correct without holding the lock
            // until insertion, because only RequestAsync adds jobs and it runs under the gate.
            if (_jobs.Count >= MaxConcurrentClips)
            {
                return (ClipStatus.Failed, source, "too many clips recording at once");
            }
        }

        if (isLocal)
        {
            return (ClipStatus.Recording, ClipSource.Local, null);
        }

        if (probe is not null)
        {
            return probe.Readiness switch
            {
                EdgeClipReadiness.Ready => (ClipStatus.Recording, ClipSource.Edge, null),
                EdgeClipReadiness.NoCapability => (ClipStatus.Unavailable, ClipSource.Edge,
                    string.IsNullOrWhiteSpace(probe.EdgeVersion)
                        ? "the camera's edge does not record clips — update it"
                        : $"the camera's edge (version {probe.EdgeVersion}) does not record clips — update it"),
                _ => (ClipStatus.Unavailable, ClipSource.Local, "the camera is not streaming to this server"),
            };
        }

        return (ClipStatus.Unavailable, ClipSource.Local, "the camera is not streaming to this server");
    }

    public ClipUploadClaim ClaimUpload(int clipId, int sensorId)
    {
        Job job;
        lock (_lock)
        {
            if (!_jobs.TryGetValue(clipId, out job!) || job.SensorId != sensorId || job.Source != ClipSource.Edge)
            {
                return new ClipUploadClaim(ClipUploadClaimStatus.Unknown, null);
            }
            // AlreadyClaimed is checked before the state, so a repeated claim still reads as
            // AlreadyClaimed while the clip finishes. Once the job is removed from _jobs, it reads
            // as Unknown.
            if (job.Claimed)
            {
                return new ClipUploadClaim(ClipUploadClaimStatus.AlreadyClaimed, null);
            }
            if (job.State != JobState.Capturing)
            {
                return new ClipUploadClaim(ClipUploadClaimStatus.Unknown, null);
            }
            // Claimed is set under the lock, so only one upload per clip is accepted. Once it is
            // set, EdgeFailed, the start timeout and a failed command send no longer end the clip;
            // the upload's end decides.
            job.Claimed = true;
        }

        Directory.CreateDirectory(_files.WorkDirectory);
        return new ClipUploadClaim(ClipUploadClaimStatus.Accepted, new Upload(this, job, TsPath(job.Id), _options.Value.MaxUploadBytes));
    }

    public void EdgeFailed(int sensorId, int clipId, string reason)
    {
        lock (_lock)
        {
            if (!_jobs.TryGetValue(clipId, out var job) || job.SensorId != sensorId
                || job.Source != ClipSource.Edge || job.State != JobState.Capturing || job.Claimed)
            {
                return;
            }
            EndCaptureLocked(job);
            // The finish channel is unbounded, so writing under the lock never waits.
            _finish.Writer.TryWrite(new FinishWork(job, ClipStatus.Failed, "the camera's edge could not record the clip: " + reason));
        }
    }

    private Task UploadEnded(Job job, ClipUploadEnd end, long bytes, int? leadMs, string? reason)
    {
        lock (_lock)
        {
            // A job already finishing was ended by another path, and its finish is already queued.
            if (job.State != JobState.Capturing)
            {
                return Task.CompletedTask; // finished earlier — nothing to finish
            }

            EndCaptureLocked(job);
            // A negative or missing lead is dropped, so FirstFrameUtc falls back to the requested
            // start.
            job.LeadMs = leadMs is >= 0 ? leadMs : null;
            if (end == ClipUploadEnd.TooLarge)
            {
                _finish.Writer.TryWrite(new FinishWork(job, ClipStatus.Failed, "the clip was too large"));
            }
            else if (bytes <= 0)
            {
                // The edge's reason is shown only for a truncated upload.
                _finish.Writer.TryWrite(new FinishWork(job, ClipStatus.Failed, end == ClipUploadEnd.Truncated && !string.IsNullOrWhiteSpace(reason)
                    ? "the edge uploaded no video (" + reason + ")"
                    : "the edge uploaded no video"));
            }
            else
            {
                if (end == ClipUploadEnd.Truncated)
                {
                    // What was stored is still video of the requested moment.
                    job.Note = "cut short: " + (string.IsNullOrWhiteSpace(reason) ? "the upload ended early" : reason);
                }
                _finish.Writer.TryWrite(new FinishWork(job, null, null));
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fails an edge clip whose upload did not start in time, and frees the camera's slot of
    /// an upload still running well past the clip's end (that upload still finishes its clip
    /// when it ends).
    /// </summary>
    internal Task SweepAsync()
    {
        var now = Now;
        lock (_lock)
        {
            foreach (var job in _jobs.Values)
            {
                // A job with no OpenedUtc has had no command sent yet, so no start deadline runs
                // for it.
                if (job.Source != ClipSource.Edge || job.State != JobState.Capturing
                    || job.OpenedUtc is not { } opened)
                {
                    continue;
                }

                // Example: command at 12:00:00 with no claim by 12:00:30 fails the clip.
                if (!job.Claimed && now > opened + UploadStartTimeout)
                {
                    // No upload arrived: the clip fails and the camera's slot is freed.
                    EndCaptureLocked(job);
                    _finish.Writer.TryWrite(new FinishWork(job, ClipStatus.Failed, "the edge did not upload the clip"));
                }
                else if (job.Claimed
                    && !job.Overdue
                    && now > job.EndUtc + UploadEndGrace)
                {
                    job.Overdue = true;
                    // The camera's slot is free for the next clip.
                    if (_active.TryGetValue(job.SensorId, out var current) && ReferenceEquals(current, job))
                    {
                        _active.Remove(job.SensorId);
                    }
                    _log.LogWarning("Clip {ClipId} of camera {SensorId}: the edge's upload is still running {Grace} s after the clip's end",
                        job.Id, job.SensorId, UploadEndGrace.TotalSeconds);
                }
            }
        }
        return Task.CompletedTask;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields so the host's startup is not held by the work below.
        await Task.Yield();
        if (!_options.Value.Enabled)
        {
            return;
        }

        try
        {
            // Recovery runs before the loops. Starts and finishes queued by early requests wait in
            // their channels until it is done.
            await RecoverAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Recovering the clips of the previous run failed");
        }

        var finishLoop = FinishLoopAsync(ct);
        var sweepLoop = SweepLoopAsync(ct);
        try
        {
            await foreach (var work in _work.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await (work switch
                    {
                        StartWork start => StartAsync(start.Job, ct),
                        ExtendEdgeWork extend => SendEdgeCommandAsync(extend.Job, extension: true, ct),
                        _ => Task.CompletedTask,
                    });
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Clip {ClipId} of camera {SensorId} could not be started", work.Job.Id, work.Job.SensorId);
                    // Fail does nothing if the job already left the capturing state.
                    Fail(work.Job, ClipStatus.Failed, "the clip could not be started");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }

        Task[] pumps;
        lock (_lock)
        {
            // The snapshot is taken under the lock, since StartAsync edits the list. Shutdown then
            // waits for running pumps to cancel their taps.
            pumps = _pumps.ToArray();
        }
        await Task.WhenAll([finishLoop, sweepLoop, .. pumps]);
    }

    private async Task SweepLoopAsync(CancellationToken ct)
    {
        // The timer uses the injected TimeProvider, so deadlines follow the same clock as Now. A
        // deadline may fire up to one interval late.
        using var timer = new PeriodicTimer(SweepInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    await SweepAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogError(ex, "Clip deadline sweep failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task StartAsync(Job job, CancellationToken ct)
    {
        if (job.Source == ClipSource.Edge)
        {
            await SendEdgeCommandAsync(job, extension: false, ct);
            return;
        }

        var provider = _localCameras?.Find(job.Token);
        IClipTap? tap = null;
        Task? pump = null;
        lock (_lock)
        {
            if (job.State != JobState.Capturing)
            {
                // A Fail or finish can end the job while its start waits in the queue.
                return; // finished before its start came up
            }
            var openedAt = Now;
            // The tap is opened under the lock, so a TryExtend running at the same time either
            // lands before this and is read from EndUtc, or lands after and reaches job.Tap. Lead
            // is how far back the start lies, remaining is how far ahead the end lies. Example:
            // start 11:59:50, opened 12:00:01, end 12:00:20 gives 11 s and 19 s.
            tap = provider?.OpenClip(NonNegative(openedAt - job.StartUtc), NonNegative(job.EndUtc - openedAt));
            if (tap is not null)
            {
                job.Tap = tap;
                job.OpenedUtc = openedAt;
            }
        }

        if (tap is null)
        {
            Fail(job, ClipStatus.Unavailable,
                provider is null ? "the camera is not streaming to this server" : "clip recording is not switched on for this camera yet");
            return;
        }

        _log.LogInformation("Clip {ClipId}: recording camera {SensorId}, {Seconds:0} s ({Reason})",
            job.Id, job.SensorId, (job.EndUtc - job.StartUtc).TotalSeconds, job.Reason);

        // The pump is not awaited, so later starts are not held up. It is tracked so shutdown can
        // wait for it. Completed pumps are pruned on each add.
        pump = PumpAsync(job, tap, ct);
        lock (_lock)
        {
            _pumps.RemoveAll(p => p.IsCompleted);
            _pumps.Add(pump);
        }
    }

    /// <summary>Writes the clip's capture file, live, as the tap yields the video, then queues the finish.</summary>
    private async Task PumpAsync(Job job, IClipTap tap, CancellationToken ct)
    {
        FinishWork work;
        try
        {
            Directory.CreateDirectory(_files.WorkDirectory);
            // FileShare.Read lets the capture be read while it is being written.
            await using (var file = new FileStream(TsPath(job.Id), FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
            {
                await foreach (var chunk in tap.ReadAllAsync(ct))
                {
                    await file.WriteAsync(chunk, ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shut down: the tap is stopped and the capture file stays for the next start's recovery.
            tap.Cancel();
            return;
        }
        catch (Exception ex)
        {
            // There is nothing to keep of a half-written file.
            tap.Cancel();
            _log.LogWarning(ex, "Clip {ClipId} of camera {SensorId}: writing the capture failed", job.Id, job.SensorId);
            Fail(job, ClipStatus.Failed, "the clip could not be written to disk");
            return;
        }

        lock (_lock)
        {
            // Another path already ended the job and queued its finish.
            if (job.State != JobState.Capturing)
            {
                return;
            }
            EndCaptureLocked(job);
            work = tap.Outcome switch
            {
                ClipTapOutcome.Overflow => new FinishWork(job, ClipStatus.Failed,
                    "the clip could not keep up with the camera stream"),
                ClipTapOutcome.Cancelled => new FinishWork(job, ClipStatus.Failed, "the recording was cancelled"),
                _ when tap.Bytes <= 0 => new FinishWork(job, ClipStatus.Failed, "the camera sent no video"),
                _ => new FinishWork(job, null),
            };
            if (tap.Outcome == ClipTapOutcome.Truncated)
            {
                // What was captured so far is still video of the requested moment.
                job.Note = "cut short: " + (tap.Reason ?? "the stream stopped");
            }
        }
        _finish.Writer.TryWrite(work);
    }

    private async Task SendEdgeCommandAsync(Job job, bool extension, CancellationToken ct)
    {
        EdgeClipCommand command;
        lock (_lock)
        {
            if (job.State != JobState.Capturing)
            {
                return; // finished before its command came up
            }
            if (extension)
            {
                // An extension that overtakes its start needs no command of its own: the start
                // command reads EndUtc when it is built, so it already carries the later end.
                if (job.OpenedUtc is null)
                {
                    // No start command went out for this clip.
                    return;
                }
            }
            var now = Now;
            // OpenedUtc is set before sending and only once, so the upload-start timeout counts
            // from the first command, not from any extension.
            job.OpenedUtc ??= now;
            // Lead, remaining and the hard cap go out in milliseconds. Example: start 11:59:50,
            // now 12:00:01, end 12:00:20, cap 12:00:50 gives 11000, 19000 and 60000.
            command = new EdgeClipCommand(job.Id, Millis(now - job.StartUtc), Millis(job.EndUtc - now), Millis(job.CapUtc - job.StartUtc), "clip");
        }

        var delivered = false;
        try
        {
            // With no edge link the command counts as undelivered.
            delivered = _edges is not null && await _edges.SendClipAsync(job.Token, command, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Clip {ClipId}: sending the clip command to camera {SensorId}'s edge failed", job.Id, job.SensorId);
        }

        if (extension)
        {
            if (!delivered)
            {
                // The edge keeps its earlier end.
                _log.LogWarning("Clip {ClipId} of camera {SensorId}: the edge could not be told the new end; the clip keeps its earlier end", job.Id, job.SensorId);
            }
            return;
        }
        if (delivered)
        {
            _log.LogInformation("Clip {ClipId}: camera {SensorId}'s edge records {Seconds:0} s ({Reason})",
                job.Id, job.SensorId, (job.EndUtc - job.StartUtc).TotalSeconds, job.Reason);
            return; // the edge uploads to ClaimUpload
        }
        lock (_lock)
        {
            if (job.Claimed)
            {
                // The send can report failure after the upload has already claimed the clip; the
                // upload then decides the outcome.
                return; // its upload already claimed the clip
            }
        }
        Fail(job, ClipStatus.Failed, "the camera's edge could not be reached");
    }

    /// <summary>Stops any further data arriving for the job and releases its camera slot.</summary>
    private void EndCaptureLocked(Job job)
    {
        job.State = JobState.Finishing;
        // A reference check, because an overdue job's camera slot may already belong to a newer
        // job.
        if (_active.TryGetValue(job.SensorId, out var current) && ReferenceEquals(current, job))
        {
            _active.Remove(job.SensorId);
        }
    }

    /// <summary>Ends a capture without capture data (a command the edge never took, its connection died): the clip keeps no file.</summary>
    private void Fail(Job job, ClipStatus status, string note)
    {
        lock (_lock)
        {
            if (job.State != JobState.Capturing)
            {
                return;
            }
            EndCaptureLocked(job);
        }
        _finish.Writer.TryWrite(new FinishWork(job, status, note));
    }

    /// <summary>Finishes queued clips one at a time.</summary>
    private async Task FinishLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var work in _finish.Reader.ReadAllAsync(ct))
            {
                await FinishAsync(work, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    private async Task FinishAsync(FinishWork work, CancellationToken ct)
    {
        var job = work.Job;
        var ts = TsPath(job.Id);
        var mp4 = Mp4Path(job.Id);
        var keepTs = false;
        var notify = false;
        try
        {
            try
            {
                // A camera deleted meanwhile gets no status update and no notification. The
                // finally block still removes both work files.
                if (_sensors.GetById(job.SensorId) is null)
                {
                    _log.LogInformation("Clip {ClipId}: camera {SensorId} was deleted while recording; the clip is discarded",
                        job.Id, job.SensorId);
                    return;
                }

                if (work.Failure is { } failure)
                {
                    await _store.SetStatusAsync(job.Id, failure, work.Note, ct);
                    notify = true;
                    LogNotRecorded(job.Id, job.SensorId, failure, work.Note);
                    return;
                }

                var remuxed = await _remuxer.RemuxAsync(ts, mp4, ct);
                if (!remuxed.Success)
                {
                    _log.LogWarning("Clip {ClipId} of camera {SensorId}: converting the video failed: {Error}",
                        job.Id, job.SensorId, remuxed.Error);
                    await _store.SetStatusAsync(job.Id, ClipStatus.Failed, "the video could not be converted", ct);
                    notify = true;
                    return;
                }

                // Duration falls back to the local tap's measure. For an edge clip it stays null
                // when the remuxer reports none.
                var durationMs = remuxed.DurationMs ?? (job.Tap is { } tap ? (int)tap.Duration.TotalMilliseconds : null);
                var committed = await _store.CommitAsync(job.Id, mp4, new ClipCommit(
                    FirstFrameUtc(job), durationMs, remuxed.VideoCodec, job.EndUtc, job.Note), ct);
                // The code treats null as the camera having been deleted during conversion.
                if (committed is null)
                {
                    _log.LogInformation("Clip {ClipId}: camera {SensorId} was deleted while the clip was converted; it is discarded",
                        job.Id, job.SensorId);
                    return;
                }
                notify = true;

                _log.LogInformation("Clip {ClipId} of camera {SensorId} stored: {Seconds:0.#} s, {KB} KB{Note}",
                    job.Id, job.SensorId,
                    committed.DurationMs.GetValueOrDefault() / 1000.0, committed.SizeBytes / 1024,
                    job.Note is null ? "" : " (" + job.Note + ")");

                // Size enforcement runs only after a successful commit. If it fails, only a log
                // line is written and the new clip stays stored.
                var maxBytes = _options.Value.MaxTotalBytes;
                if (maxBytes > 0)
                {
                    try
                    {
                        await _store.EnforceTotalSizeAsync(maxBytes, ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _log.LogWarning(ex, "Keeping the stored clips under {GB} GB failed", _options.Value.MaxTotalGigabytes);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Shut down: keep the capture for the next start to recover.
                keepTs = true;
                return;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Clip {ClipId} of camera {SensorId} could not be stored", job.Id, job.SensorId);
                try
                {
                    await _store.SetStatusAsync(job.Id, ClipStatus.Failed, "the clip could not be stored", ct);
                    notify = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    keepTs = true; // shut down before recording the failure: recover next start
                }
                catch (Exception inner) when (inner is not OperationCanceledException)
                {
                    _log.LogWarning(inner, "Clip {ClipId}: recording its failure failed too", job.Id);
                }
            }
        }
        finally
        {
            // The mp4 is only a work file and is deleted in every case. Removing the job here is
            // what frees its MaxConcurrentClips slot.
            if (!keepTs)
            {
                DeleteFile(ts);
            }
            DeleteFile(mp4);
            lock (_lock)
            {
                _jobs.Remove(job.Id);
            }
            if (notify)
            {
                await _updates.NotifyAsync(job.TenantId, job.Id);
            }
        }
    }

    /// <summary>
    /// The instant the clip's video begins — from the local tap's lead or the lead the edge
    /// reported, the requested start otherwise.
    /// </summary>
    private static DateTime FirstFrameUtc(Job job)
        => job.OpenedUtc is not { } opened
            ? job.StartUtc
            : job.Tap is { } tap
                ? opened - tap.Lead
                : job.LeadMs is { } leadMs
                    ? opened - TimeSpan.FromMilliseconds(leadMs)
                    : job.StartUtc;

    private void LogNotRecorded(int clipId, int sensorId, ClipStatus status, string? note)
    {
        if (status == ClipStatus.Unavailable)
        {
            _log.LogInformation("Clip {ClipId}: camera {SensorId} cannot record a clip: {Note}", clipId, sensorId, note);
        }
        else
        {
            _log.LogWarning("Clip {ClipId} of camera {SensorId} failed: {Note}", clipId, sensorId, note);
        }
    }

    /// <summary>
    /// Clips of a previous run are not governed by any timer, so everything that did not
    /// finish gets a second chance; the work files left behind are swept along.
    /// </summary>
    private async Task RecoverAsync(CancellationToken ct)
    {
        // Read under the request gate so a clip a request is about to write never reads as stray.
        HashSet<int> owned;
        IReadOnlyList<CameraClip> interrupted;
        string[] files;
        await _requestGate.WaitAsync(ct);
        try
        {
            // The interrupted clips and the owned ids are read together under the gate, so no clip
            // can be created between the two reads.
            interrupted = await _store.GetInterruptedAsync(ct);
            lock (_lock)
            {
                owned = [.. _jobs.Keys];
            }
            files = Directory.Exists(_files.WorkDirectory) ? Directory.GetFiles(_files.WorkDirectory) : [];
        }
        finally
        {
            _requestGate.Release();
        }

        // Jobs in this run's map belong to requests that arrived before recovery ran. Their clips
        // already read as interrupted, but they are this run's.
        var recovered = interrupted.Where(c => !owned.Contains(c.Id)).ToList();
        foreach (var clip in recovered)
        {
            await RecoverClipAsync(clip, ct);
        }

        var removedStray = 0;
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            var dot = name.IndexOf('.', StringComparison.Ordinal);
            // Work files are named by clip id up to the first dot, for example 12.ts. A name with
            // no leading id, or an id of no job in this run, is stray and deleted. This includes
            // leftovers of recovered clips.
            if (dot <= 0 || !int.TryParse(name.AsSpan(0, dot), out var id) || !owned.Contains(id))
            {
                if (DeleteFile(file))
                {
                    removedStray++;
                }
            }
        }

        if (recovered.Count > 0 || removedStray > 0)
        {
            _log.LogInformation("Clips: {Interrupted} clip(s) interrupted by a restart recovered, {Stray} stray file(s) removed",
                recovered.Count, removedStray);
        }
    }

    private async Task RecoverClipAsync(CameraClip clip, CancellationToken ct)
    {
        var ts = TsPath(clip.Id);
        var mp4 = Mp4Path(clip.Id);

        try
        {
            // An empty capture file is treated as no capture.
            if (File.Exists(ts) && new FileInfo(ts).Length > 0)
            {
                var remuxed = await _remuxer.RemuxAsync(ts, mp4, ct);
                if (remuxed.Success)
                {
                    // A recovered clip starts at its requested start and has no extended end.
                    if (await _store.CommitAsync(clip.Id, mp4, new ClipCommit(clip.RequestedStartUtc,
                        remuxed.DurationMs, remuxed.VideoCodec, null, "cut short by a restart"), ct) is not null)
                    {
                        await _updates.NotifyAsync(clip.TenantId, clip.Id);
                    }
                    return;
                }
                _log.LogWarning("Clip {ClipId}: converting the capture interrupted by a restart failed: {Error}", clip.Id, remuxed.Error);
                await _store.SetStatusAsync(clip.Id, ClipStatus.Failed, "the video could not be converted", ct);
            }
            else
            {
                await _store.SetStatusAsync(clip.Id, ClipStatus.Failed, "the server restarted while recording", ct);
            }
            await _updates.NotifyAsync(clip.TenantId, clip.Id);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Clip {ClipId}: recovering it after a restart failed", clip.Id);
        }
        finally
        {
            if (!ct.IsCancellationRequested)
            {
                // Mid-recover shutdown must not wipe the capture file before the next start can
                // re-remux it.
                DeleteFile(ts);
            }
            DeleteFile(mp4);
        }
    }

    /// <summary>
    /// Returns true only when a file was actually removed. IO and access errors are logged; other
    /// exceptions propagate.
    /// </summary>
    private bool DeleteFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Could not delete the clip work file {File}", Path.GetFileName(path));
            return false;
        }
    }

    /// <summary>
    /// Instants already in the past become zero.
    /// </summary>
    private static TimeSpan NonNegative(TimeSpan t) => t < TimeSpan.Zero ? TimeSpan.Zero : t;

    /// <summary>
    /// Clamps to 0..int.MaxValue, so a past instant sends 0 and a huge span cannot overflow.
    /// </summary>
    private static int Millis(TimeSpan t) => (int)Math.Clamp(t.TotalMilliseconds, 0, int.MaxValue);

    public override void Dispose()
    {
        // Disposes the request gate before the base shuts down.
        _requestGate.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Mutable members are read and written only under the recorder's lock.
    /// </summary>
    private sealed class Job(int id, int tenantId, int sensorId, Guid token, ClipSource source,
        DateTime startUtc, DateTime endUtc, DateTime capUtc, string reason)
    {
        public int Id { get; } = id;
        public int TenantId { get; } = tenantId;
        public int SensorId { get; } = sensorId;
        public Guid Token { get; } = token;
        public ClipSource Source { get; } = source;

        /// <summary>What was asked for, and its hard cap (start plus the configured clip cap).</summary>
        public DateTime StartUtc { get; } = startUtc;
        public DateTime CapUtc { get; } = capUtc;

        /// <summary>The current end; extended while the clip is capturing.</summary>
        public DateTime EndUtc { get; set; } = endUtc;

        public string Reason { get; } = reason;
        /// <summary>
        /// Only moves from Capturing to Finishing, and only through EndCaptureLocked.
        /// </summary>
        public JobState State { get; set; } = JobState.Capturing;

        /// <summary>Set once the capture has begun (or, for an edge clip, the command has gone out).</summary>
        public IClipTap? Tap { get; set; }
        public DateTime? OpenedUtc { get; set; }

        /// <summary>Set once the edge's upload has claimed the clip (<see cref="ClipRecorder.ClaimUpload"/>).</summary>
        public bool Claimed { get; set; }

        /// <summary>The upload outlived the clip's end by <see cref="UploadEndGrace"/>; the camera's slot has been freed.</summary>
        public bool Overdue { get; set; }

        /// <summary>Milliseconds of video the edge reported before the clip was opened; edge clips only, when reported.</summary>
        public int? LeadMs { get; set; }

        public string? Note { get; set; }
    }

    private abstract record Work(Job Job);
    private sealed record StartWork(Job Job) : Work(Job);
    /// <summary>The new end of a clip's running edge capture: sent while the clip is capturing and before its span's end.</summary>
    private sealed record ExtendEdgeWork(Job Job) : Work(Job);
    /// <summary>
    /// A null Failure means the capture is remuxed and committed. Otherwise the clip is marked with
    /// Failure and Note.
    /// </summary>
    private sealed record FinishWork(Job Job, ClipStatus? Failure = null, string? Note = null);

    /// <summary>An edge upload the recorder accepted; its end finishes the clip.</summary>
    private sealed class Upload(ClipRecorder recorder, Job job, string partialPath, long maxBytes) : IClipUpload
    {
        public int ClipId => job.Id;
        public string PartialPath => partialPath;
        /// <summary>
        /// The upload's size limit is read once, at claim time.
        /// </summary>
        public long MaxBytes => maxBytes;
        public Task CompleteAsync(ClipUploadEnd end, long bytes, int? leadMs, string? reason) => recorder.UploadEnded(job, end, bytes, leadMs, reason);
    }

    private enum JobState
    {
        Capturing,
        Finishing,
    }
}
