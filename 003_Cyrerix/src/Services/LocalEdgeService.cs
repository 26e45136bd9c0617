using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Cyrerix.Edge;
using Cyrerix.Edge.Camera;
using Cyrerix.Models;
using Cyrerix.Services.Clips;

namespace Cyrerix.Services;

/// <summary>
/// Manages the built-in camera capture by running <see cref="CameraInstance"/>s directly inside
/// the application, as a hosted background service. Live video is forwarded over the relay;
/// snapshots are persisted through the snapshot ingest service.
/// </summary>
public sealed class LocalEdgeService : BackgroundService, ILocalClipCameras
{
    /// <summary>
    /// Minimum interval in seconds between "Online" status updates of a sensor.
    /// </summary>
    private const int HeartbeatIntervalSeconds = 30;

    /// <summary>
    /// Name under which the background service registers with <see cref="ListenerStatus"/>.
    /// </summary>
    public const string ListenerName = "local-edge";
    private readonly BridgeConnectionManager _bridges;
    private readonly ILogger<LocalEdgeService> _log;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SensorCache _sensorCache;
    private readonly SensorUpdateService _updateService;
    private readonly SnapshotIngestService _snapshots;
    private readonly ListenerStatus _status;
    private readonly IConfiguration _config;
    private readonly IOptions<ClipsOptions>? _clipOptions;
    private readonly CameraAddressPolicy? _cameraPolicy;
    private readonly List<CameraInstance> _instances = new();
    private readonly object _instanceLock = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _lastHeartbeat = new();
    private readonly ConcurrentDictionary<Guid, bool> _liveWanted = new();

    public LocalEdgeService(
        BridgeConnectionManager bridges,
        ILogger<LocalEdgeService> log,
        IServiceScopeFactory scopeFactory,
        SensorCache sensorCache,
        SensorUpdateService updateService,
        SnapshotIngestService snapshots,
        ListenerStatus status,
        IConfiguration config,
        IOptions<ClipsOptions>? clipOptions = null,
        CameraAddressPolicy? cameraPolicy = null)
    {
        _cameraPolicy = cameraPolicy;
        _bridges = bridges;
        _log = log;
        _scopeFactory = scopeFactory;
        _sensorCache = sensorCache;
        _updateService = updateService;
        _snapshots = snapshots;
        _status = status;
        _config = config;
        _clipOptions = clipOptions;
    }

    internal static bool IsLocallyManaged(LiveCameraConfig cfg) => !cfg.HasEdgeSecret;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Yields first so the host's start-up is not held while FFmpeg is extracted and the camera
        // configs are loaded.
        await Task.Yield();
        // A missing key counts as enabled; only an explicit false leaves capture to remote Edges.
        if (!_config.GetValue<bool>("LocalEdge:Enabled", defaultValue: true))
        {
            _status.Set(ListenerName, ListenerStatus.State.Disabled, "LocalEdge:Enabled=false");
            _log.LogInformation("LocalEdgeService is disabled (LocalEdge:Enabled=false); cameras are captured by remote Cyrerix Edges only.");
            return;
        }

        _status.Set(ListenerName, ListenerStatus.State.Starting);
        // Load cameras up front so a start-up failure is distinguishable from a
        // per-camera capture problem.
        List<LiveCameraConfig> cameras;
        try
        {
            await FfmpegExtractor.EnsureExtractedAsync(_log);
            using var scope = _scopeFactory.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
            cameras = await data.GetLiveCameraConfigsAsync();
        }
        catch (Exception ex)
        {
            _log.LogCritical(ex, "LocalEdgeService could not start; live camera streaming and snapshots are unavailable");
            _status.Set(ListenerName, ListenerStatus.State.Failed, ex.Message);
            return;
        }
        _status.Set(ListenerName, ListenerStatus.State.Running);
        // Cameras with an edge secret return null here and are never added, so the count below
        // covers only locally captured ones.
        foreach (var cfg in cameras)
            await AddInstanceAsync(cfg);

        // Subscribed only after the start-up cameras are registered. A viewer who arrives earlier
        // goes through GetOrLoadInstanceAsync on the next demand event.
        _bridges.DemandStarted += OnDemandStarted;
        _bridges.DemandStopped += OnDemandStopped;
        _bridges.CameraConfigUpdated += OnCameraConfigUpdated;

        int total;
        int capturing;
        lock (_instanceLock)
        {
            total = _instances.Count;
            capturing = _instances.Count(i => i.IsRunning);
        }
        _log.LogInformation(
            "LocalEdgeService: {Count} camera(s) ready, {Capturing} capturing snapshots; live video starts on first viewer.",
            total, capturing);

        try
        {
            // Parks until shutdown. All further work arrives through the bridge events.
            await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException)
        {
            // expected
        }

        // Unsubscribed before the instances are stopped, so a late demand event cannot start a
        // camera that is being shut down.
        _bridges.DemandStarted -= OnDemandStarted;
        _bridges.DemandStopped -= OnDemandStopped;
        _bridges.CameraConfigUpdated -= OnCameraConfigUpdated;

        List<CameraInstance> snapshot;
        lock (_instanceLock)
        {
            // Copied under the lock so StopAsync can be awaited without holding it.
            snapshot = _instances.ToList();
        }
        foreach (var inst in snapshot)
        {
            try
            {
                // Stopped outside the request context — the service is going down.
                await inst.StopAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Camera stop failed during shutdown");
            }
            // Shutdown assumes every instance has at least one device token, and only the first
            // one is marked inactive and paused.
            var token = inst.DeviceTokens[0];
            _bridges.GetOrCreate(token).SetLocalActive(false);
            await SetStatusAsync(token, SensorStatus.Unknown);
        }
    }

    /// <summary>
    /// Registers a camera for local capture — only if its device has no edge secret. A device
    /// with one is captured by a remote Cyrerix Edge that identifies with that secret; running
    /// capture here too would put two ffmpeg processes on one camera.
    /// </summary>
    private async Task<CameraInstance?> AddInstanceAsync(LiveCameraConfig cfg)
    {
        if (!IsLocallyManaged(cfg))
        {
            _log.LogInformation("[{Token}] Has an edge secret — captured by a remote Cyrerix Edge; local capture disabled.",
                Short(cfg.Token));
            return null;
        }
        // Another path may have registered the same token in the meantime. Only the caller that
        // created the instance applies the config, so the config is never applied twice.
        var (instance, created) = GetOrAddInstance(cfg);
        if (created)
        {
            await instance.ApplyConfigAsync(cfg.RtspUrl, cfg.SnapshotIntervalSeconds);
            await ApplyClipRingAsync(instance, cfg.Token);
        }
        return instance;
    }

    private (CameraInstance Instance, bool Created) GetOrAddInstance(LiveCameraConfig cfg)
    {
        lock (_instanceLock)
        {
            // This check and the Add run under one lock, so two concurrent loads for one token
            // never produce two instances.
            var existing = _instances.FirstOrDefault(i => i.DeviceTokens.Contains(cfg.Token));
            if (existing != null)
                return (existing, false);

            var instance = new CameraInstance(
                new CameraConfig
                {
                    Token = cfg.Token,
                    RtspUrl = cfg.RtspUrl,
                    SnapshotIntervalSeconds = cfg.SnapshotIntervalSeconds
                },
                _log,
                null,
                _cameraPolicy == null ? null
                    : (host, innerCt) => _cameraPolicy.StartGuardAsync(host, innerCt));
            // Text chunks are dropped. Only binary media reaches the bridge, and every forwarded
            // chunk counts as a sign of life.
            instance.DataReady += (t, data, isBinary, isKeyframe) =>
            {
                if (!isBinary) return;
                _bridges.FeedLocalChunk(t, data, isKeyframe);
                // Fire-and-forget; HeartbeatAsync throttles to one status write per 30 s, so a
                // chunk stream does not cause one database write per chunk.
                _ = HeartbeatAsync(t);
            };
            instance.SnapshotReady += (t, jpeg) =>
            {
                var entry = _sensorCache.GetByToken(t);
                // A snapshot for a token that is not in the sensor cache is discarded.
                if (entry == null) return;
                _snapshots.IngestAsync(entry, jpeg);
                _ = HeartbeatAsync(t);
            };

            _instances.Add(instance);
            // Creates the bridge up front so viewers can attach before the first demand event.
            _bridges.GetOrCreate(cfg.Token);
            return (instance, true);
        }
    }

    /// <summary>
    /// Returns the running capture for a device, starting one for a camera added after the
    /// service started. Null when no such camera exists or it carries an edge secret.
    /// </summary>
    private async Task<CameraInstance?> GetOrLoadInstanceAsync(Guid token)
    {
        // The lookup is repeated inside AddInstanceAsync, so a race between two loads still yields
        // a single instance.
        var known = FindInstance(token);
        if (known != null)
            return known;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
            var cfg = await data.GetLiveCameraConfigAsync(token);
            if (cfg == null)
                return null;
            _log.LogInformation("[{Token}] Camera added after start-up — registering.", Short(token));
            return await AddInstanceAsync(cfg);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[{Token}] Could not load camera config.", Short(token));
            return null;
        }
    }

    /// <summary>
    /// Stops capturing a camera — for example because it was edited to carry an edge
    /// secret and a remote Edge now captures it.
    /// </summary>
    private async Task RemoveInstanceAsync(Guid token, string reason)
    {
        CameraInstance? instance;
        lock (_instanceLock)
        {
            // Removed under the lock before the stop is awaited, so FindInstance no longer returns
            // an instance that is stopping.
            instance = _instances.FirstOrDefault(i => i.DeviceTokens.Contains(token));
            if (instance != null)
                _instances.Remove(instance);
        }
        if (instance == null)
            return;

        _log.LogInformation("[{Token}] Local capture stopped: {Reason}.", Short(token), reason);
        // Stopped outside the request context, so ffmpeg shutdown is not cancelled mid-flight.
        await instance.StopAsync(CancellationToken.None);
        _bridges.GetOrCreate(token).SetLocalActive(false);
        // Clears the throttle so the next capture of this token reports Online at once.
        _lastHeartbeat.TryRemove(token, out _);
    }

    /// <summary>Implements <see cref="ILocalClipCameras"/> — the upload path asks here to serve an
    /// incident clip from a local camera.</summary>
    public IClipProvider? Find(Guid token) => FindInstance(token);

    /// <summary>
    /// Pushes the per-token clip ring, derived from the sensor's detection settings and the
    /// clip options, onto a camera.
    /// </summary>
    private async Task ApplyClipRingAsync(CameraInstance instance, Guid token)
    {
        // With no options registered, the ClipsOptions defaults are used; an uncached sensor
        // passes null detection settings.
        var ring = ClipPolicy.LocalRing(_sensorCache.GetByToken(token)?.Detection,
            _clipOptions?.Value ?? new ClipsOptions());
        try
        {
            await instance.ApplyClipConfigAsync(ring);
        }
        catch (Exception ex)
        {
            // A ring failure only costs clips; capture and live video keep running.
            _log.LogWarning(ex, "[{Token}] Applying the clip ring failed; clips of this camera are unavailable.", Short(token));
        }
    }

    /// <summary>
    /// Handles a camera config update pushed from the application — the live RTSP URL and the
    /// snapshot interval. Runs detached from the caller.
    /// </summary>
    private void OnCameraConfigUpdated(Guid token, string rtspUrl, int? snapshotIntervalSeconds)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                LiveCameraConfig? cfg = null;
                try
                {
                    // The stored values are authoritative — a push carries only RTSP and
                    // interval, and an edit may have since added an edge secret or cleared
                    // the interval.
                    using var scope = _scopeFactory.CreateScope();
                    var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
                    cfg = await data.GetLiveCameraConfigAsync(token);
                }
                catch (Exception ex)
                {
                    // If the reload fails, cfg stays null and the pushed RTSP URL and interval are
                    // used as they stand.
                    _log.LogWarning(ex, "[{Token}] Could not reload camera config; applying the pushed values.", Short(token));
                }

                // Without this guard a save of a camera that carries an edge secret would
                // start it as local capture beside the remote Edge.
                if (cfg != null && !IsLocallyManaged(cfg))
                {
                    await RemoveInstanceAsync(token, "an edge secret was generated, a remote Cyrerix Edge takes over");
                    return;
                }

                // Also registers a camera that this push first made locally managed.
                var instance = await GetOrLoadInstanceAsync(token);
                if (instance == null)
                    return;
                // Stored values win whenever the reload succeeded, including a null interval. The
                // pushed interval is used only when no config could be read.
                await instance.ApplyConfigAsync(cfg?.RtspUrl ?? rtspUrl, cfg == null ? snapshotIntervalSeconds : cfg.SnapshotIntervalSeconds);
                await ApplyClipRingAsync(instance, token);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[{Token}] Applying camera config failed.", Short(token));
            }
        });
    }

    /// <summary>
    /// Called when a viewer attaches to a camera's bridge: start forwarding live video for it.
    /// </summary>
    private void OnDemandStarted(Guid token)
    {
        _liveWanted[token] = true;
        _ = Task.Run(async () =>
        {
            try
            {
                var instance = await GetOrLoadInstanceAsync(token);
                if (instance == null)
                    return;
                _log.LogInformation("[{Token}] First viewer — forwarding live video{Start}.",
                    Short(token), instance.IsRunning ? "" : " (starting ffmpeg)");
                // The live demand is set before the bridge is marked active. The bridge then
                // reports local activity only after the camera has been asked for live video.
                await instance.SetLiveDemandAsync(true);
                _bridges.GetOrCreate(token).SetLocalActive(true);
                // The last viewer may have left while this start was pending.
                if (_liveWanted.TryGetValue(token, out var wanted) && !wanted)
                {
                    await instance.SetLiveDemandAsync(false);
                    _bridges.GetOrCreate(token).SetLocalActive(false);
                    return;
                }
                await SetStatusAsync(token, SensorStatus.Online);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[{Token}] Starting live video failed.", Short(token));
            }
        });
    }

    /// <summary>
    /// Called when the last viewer leaves: live video stops; if ffmpeg no longer runs, the
    /// camera is reported paused.
    /// </summary>
    private void OnDemandStopped(Guid token)
    {
        _liveWanted[token] = false;
        // Checked on the event thread, so a camera that was never demanded costs no task.
        var instance = FindInstance(token);
        // Nothing to stop for a camera without live demand; a start still pending stops itself.
        if (instance == null || !instance.LiveDemanded)
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                await instance.SetLiveDemandAsync(false);
                _bridges.GetOrCreate(token).SetLocalActive(false);
                // The logged grace period reuses HeartbeatIntervalSeconds. This method does not
                // wait that long itself.
                _log.LogInformation("[{Token}] No viewers for {Grace} s — live video stopped; {Ffmpeg}.",
                    Short(token), HeartbeatIntervalSeconds,
                    instance.IsRunning ? "ffmpeg keeps running for snapshots" : "ffmpeg stopped");
                // While ffmpeg still runs for snapshots, the heartbeats keep the camera Online, so
                // Paused is set only once it has stopped.
                if (!instance.IsRunning)
                {
                    _lastHeartbeat.TryRemove(token, out _);
                    await SetStatusAsync(token, SensorStatus.Unknown);
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[{Token}] Stopping live video failed.", Short(token));
            }
        });
    }

    /// <summary>
    /// Updates the sensor status to "Online", at most once per heartbeat interval per device.
    /// </summary>
    private async Task HeartbeatAsync(Guid token)
    {
        var now = DateTime.UtcNow;
        // Example: a heartbeat 12 s after the last one is skipped; one 30 s or more later writes
        // Online again. The read-then-write is not atomic, so two chunks arriving together may
        // both write.
        if (_lastHeartbeat.TryGetValue(token, out var last) && (now - last).TotalSeconds < HeartbeatIntervalSeconds)
            return;
        _lastHeartbeat[token] = now;
        await SetStatusAsync(token, SensorStatus.Online);
    }

    /// <summary>
    /// Updates the persisted sensor status and tells the UI.
    /// </summary>
    private async Task SetStatusAsync(Guid token, SensorStatus status)
    {
        var entry = _sensorCache.GetByToken(token);
        // Tokens that are not in the sensor cache have no sensor row to update and are ignored.
        if (entry == null) return;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
            await data.UpdateSensorStatusAsync(entry.Id, status);
            await _updateService.NotifyAsync(entry.TenantId, entry.Id);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[{Token}] Failed to update sensor status to {Status}.", Short(token), status);
        }
    }

    private CameraInstance? FindInstance(Guid token)
    {
        lock (_instanceLock)
        {
            return _instances.FirstOrDefault(i => i.DeviceTokens.Contains(token));
        }
    }

    /// <summary>
    /// The first 8 characters of the hyphenated form, for example "3f2a9c1b", as in LogRedaction.
    /// </summary>
    private static string Short(Guid g) => g.ToString()[..8];
}
