using System.Collections.Concurrent;
using System.Net.WebSockets;
using Microsoft.Extensions.Options;
using Cyrerix.Edge;
using Cyrerix.Models;
using Cyrerix.Services.Clips;

namespace Cyrerix.Services;

/// <summary>
/// The live video sessions of this process, one <see cref="BridgeSession"/> per camera token, and
/// the link to the Edge that holds each camera. Viewers coming and going become demand: the first
/// viewer starts the camera's live video, and once the last one has been gone for
/// <see cref="DemandGrace"/> it stops again, so a page reload does not restart the stream.
/// </summary>
public sealed class BridgeConnectionManager(
    SensorCache sensors,
    IOptions<ClipsOptions> clipOptions,
    ILogger<BridgeConnectionManager> log) : IEdgeClipLink
{
    /// <summary>How long a camera keeps its live video after its last viewer left.</summary>
    public static readonly TimeSpan DemandGrace = TimeSpan.FromSeconds(30);

    private readonly ConcurrentDictionary<Guid, BridgeSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, WebSocket> _edges = new();
    private readonly ConcurrentDictionary<Guid, int> _viewers = new();
    private readonly ConcurrentDictionary<Guid, int> _leaves = new();

    /// <summary>Raised with a camera token when its first viewer arrives.</summary>
    public event Action<Guid>? DemandStarted;

    /// <summary>Raised with a camera token when its last viewer has been gone for the grace period.</summary>
    public event Action<Guid>? DemandStopped;

    /// <summary>Raised with a camera token, its RTSP URL and snapshot interval when its settings were saved.</summary>
    public event Action<Guid, string, int?>? CameraConfigUpdated;

    public BridgeSession GetOrCreate(Guid token) => _sessions.GetOrAdd(token, _ => new BridgeSession());

    public BridgeSession? TryGetSession(Guid token) => _sessions.TryGetValue(token, out var session) ? session : null;

    /// <summary>True while anyone watches a live stream (the updater's /status waits for none).</summary>
    public bool AnyLiveViewers => _sessions.Values.Any(s => s.ViewerCount > 0);

    /// <summary>
    /// Installs a freshly connected Edge's socket. Null when another Edge already holds the camera.
    /// </summary>
    public BridgeSession? TrySetBridgeSocket(Guid token, WebSocket ws)
    {
        var session = GetOrCreate(token);
        if (!session.TrySetBridge(ws))
            return null;
        _edges[token] = ws;
        return session;
    }

    /// <summary>Forgets an Edge's socket, unless another one has replaced it.</summary>
    public void RemoveBridgeSocket(Guid token, WebSocket ws)
    {
        _edges.TryRemove(new KeyValuePair<Guid, WebSocket>(token, ws));
        TryGetSession(token)?.ClearBridge(ws);
    }

    /// <summary>A chunk of the server's own capture of a camera (<see cref="LocalEdgeService"/>).</summary>
    public void FeedLocalChunk(Guid token, byte[] data, bool isKeyframe)
        => GetOrCreate(token).FeedChunk(data, isKeyframe, local: true);

    /// <summary>The config message an Edge gets for a camera: its stream, detection and clip ring.</summary>
    public EdgeConfig BuildConfig(Guid token, string rtspUrl, int? snapshotIntervalSeconds, DetectionSpec? detection)
        => new(
            token.ToString(),
            rtspUrl,
            snapshotIntervalSeconds,
            Detection: detection is null
                ? null
                : new EdgeDetectionConfig(
                    detection.Enabled && detection.RunOn != DetectionRunOn.Server,
                    detection.IntervalSeconds,
                    detection.MinScore),
            Clips: ClipPolicy.EdgeConfig(detection, clipOptions.Value));

    /// <summary>
    /// Hands a camera's saved settings to whoever captures it: the connected Edge, and this
    /// server's own capture.
    /// </summary>
    public async Task PushCameraConfigAsync(Guid token, string rtspUrl, int? snapshotIntervalSeconds)
    {
        CameraConfigUpdated?.Invoke(token, rtspUrl, snapshotIntervalSeconds);
        if (TryGetSession(token) is { IsEdgeConnected: true } session)
            await session.SendConfigAsync(BuildConfig(token, rtspUrl, snapshotIntervalSeconds, sensors.GetByToken(token)?.Detection));
    }

    /// <summary>
    /// Closes the Edge connection of a camera, for example when its token or secret changed.
    /// False when no Edge was connected.
    /// </summary>
    public async Task<bool> DisconnectEdgeAsync(Guid token, string reason)
    {
        if (!_edges.TryRemove(token, out var ws))
            return false;

        log.LogInformation("[Edge] {Token} disconnected by the server: {Reason}", token.ToString()[..8], reason);
        try
        {
            await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, reason, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            log.LogDebug(ex, "[Edge] {Token}: closing the socket failed", token.ToString()[..8]);
        }
        // The receive loop ends on the abort and marks the camera disconnected.
        ws.Abort();
        return true;
    }

    public void NotifyViewerJoined(Guid token)
    {
        if (_viewers.AddOrUpdate(token, 1, (_, n) => n + 1) != 1)
            return;
        DemandStarted?.Invoke(token);
        _ = GetOrCreate(token).SendCommandAsync(token.ToString(), "start");
    }

    public void NotifyViewerLeft(Guid token)
    {
        if (_viewers.AddOrUpdate(token, 0, (_, n) => Math.Max(0, n - 1)) != 0)
            return;
        _ = StopDemandLaterAsync(token, _leaves.AddOrUpdate(token, 1, (_, n) => n + 1));
    }

    private async Task StopDemandLaterAsync(Guid token, int leave)
    {
        await Task.Delay(DemandGrace);
        // A viewer that came back in the meantime keeps the video going; one that left again
        // since has its own wait.
        if ((_viewers.TryGetValue(token, out var count) && count > 0) || _leaves[token] != leave)
            return;
        DemandStopped?.Invoke(token);
        await GetOrCreate(token).SendCommandAsync(token.ToString(), "stop");
    }

    public EdgeClipProbe Probe(Guid token)
    {
        if (TryGetSession(token) is not { IsEdgeConnected: true } session)
            return new EdgeClipProbe(EdgeClipReadiness.NotConnected);
        var version = session.Edge?.Version;
        return session.EdgeHas(EdgeCapabilityNames.Clips)
            ? new EdgeClipProbe(EdgeClipReadiness.Ready, version)
            : new EdgeClipProbe(EdgeClipReadiness.NoCapability, version);
    }

    public Task<bool> SendClipAsync(Guid token, EdgeClipCommand command, CancellationToken ct = default)
        => TryGetSession(token) is { } session ? session.SendClipAsync(command, ct) : Task.FromResult(false);
}
