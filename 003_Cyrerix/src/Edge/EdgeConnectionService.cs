using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Edge.Camera;
using Cyrerix.Services;
using Cyrerix.Services.Detection;

namespace Cyrerix.Edge;

/// <summary>
/// The edge's network participant: an outbound connection per configured camera, authenticated by
/// a shared secret, with jittered exponential backoff and unlimited retries. Capabilities are
/// announced in the hello and over <c>/edge/&lt;token&gt;</c> for the whole life of the socket: a
/// change appears on the server without a reconnect. Camera frames and snapshots cross the
/// WebSocket as framed binary.
/// </summary>
public sealed class EdgeConnectionService : BackgroundService
{
    public const string EdgeSecretHeader = "X-Edge-Secret";

    /// <summary>The capability announced on top of the camera's own while detection is running.</summary>
    internal const string DetectionCapability = "detection";

    /// <summary>How often the capability set is checked for changes.</summary>
    internal TimeSpan CapabilityPollInterval { get; init; } = TimeSpan.FromSeconds(2);

    private readonly string _cyrerixUrl;
    private readonly IDeviceProvider _provider;
    private readonly ILogger _log;
    private readonly ConcurrentDictionary<Guid, EdgeDetectionRunner> _detection = new();
    private readonly ConcurrentDictionary<Guid, ClipRingOptions> _clipRings = new();
    private readonly ConcurrentDictionary<int, EdgeClipUploader> _clipUploads = new();
    private readonly Lock _clipGate = new();
    private readonly int _maxBackoffSeconds;
    private readonly string _secret;
    private readonly EdgeState? _state;
    private readonly IObjectDetector _detector;
    private readonly int _detectionMinIntervalSeconds;
    private readonly TimeProvider _time;
    private readonly EdgeClipOptions _clipOptions;
    private readonly string[] _capabilities;

    public EdgeConnectionService(
        string cyrerixUrl,
        IDeviceProvider provider,
        ILogger<EdgeConnectionService> log,
        int maxBackoffSeconds = 60,
        string secret = "",
        EdgeState? state = null,
        IObjectDetector? detector = null,
        DetectionOptions? detectionOptions = null,
        TimeProvider? time = null,
        EdgeClipOptions? clipOptions = null)
    {
        // Trailing slashes are removed so that appending a path for the socket and clip URLs never
        // produces a double slash.
        _cyrerixUrl = cyrerixUrl.TrimEnd('/');
        _provider = provider;
        _log = log;
        _maxBackoffSeconds = maxBackoffSeconds;
        _secret = secret;
        _state = state;
        _detector = detector ?? new NullObjectDetector();
        // The interval is clamped to at least one second, so a zero or negative setting can never
        // mean unthrottled detection.
        _detectionMinIntervalSeconds = Math.Max(1, (detectionOptions ?? new DetectionOptions()).MinIntervalSeconds);
        _time = time ?? TimeProvider.System;
        _clipOptions = clipOptions ?? new EdgeClipOptions();
        // Clips are offered only where they can work: a camera provider with clip support and a ring
        // enabled.
        _capabilities = provider is IClipProvider && _clipOptions.Enabled
            ? [.. Capabilities, "clips"]
            : Capabilities;

        // Every camera is registered up front and may already receive its first snapshot from the
        // provider before its loop runs: the runners exist before any connection starts, so that
        // frame has somewhere to go.
        foreach (var token in provider.DeviceTokens)
        {
            _state?.Register(token);
            DetectionFor(token);
        }

        // An empty secret is only warned about, not rejected: the loops still start and keep
        // retrying with backoff until a secret is configured.
        if (string.IsNullOrEmpty(_secret))
        {
            _log.LogWarning("No edge secret configured (CyrerixEdge:Cameras[].Secret) — "
                + "the server will refuse the connection. Generate one on the camera's "
                + "settings page in Cyrerix.");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // One connection loop per camera, in parallel. A camera that is unreachable or rejected
        // reconnects with backoff on its own and never stalls the others.
        foreach (var token in _provider.DeviceTokens)
        {
            // Each loop runs detached and unawaited. It stops through the shared token, and its
            // exceptions are caught inside the loop, so none reach this method.
            _ = Task.Run(() => RunConnectionLoopAsync(token, ct), ct);
        }
        // The service stays alive until shutdown. Cancellation is the normal exit and is swallowed
        // so that the provider still gets stopped.
        try { await Task.Delay(Timeout.Infinite, ct); } catch (OperationCanceledException) { }
        // CancellationToken.None is passed because the stopping token is already cancelled by now
        // and would abort the provider shutdown at once.
        await _provider.StopAsync(CancellationToken.None);
    }

    private async Task RunConnectionLoopAsync(Guid token, CancellationToken ct)
    {
        var wsUrl = BuildWsUrl(token);
        var attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            // A fresh socket and send lock are created on every attempt: a ClientWebSocket cannot
            // be reconnected once it has closed or failed.
            using var ws = new ClientWebSocket();
            // WebSocket allows only one outstanding send at a time. Every send on this connection
            // (live chunks, snapshots, hello, keepalive, announcements, clip failures) goes
            // through this lock.
            using var sendLock = new SemaphoreSlim(1, 1);

            // One sender per connection: the newest snapshot wins over any still waiting.
            var snapshots = new LatestWinsSender(
                framed => SendLockedAsync(ws, sendLock, framed, WebSocketMessageType.Binary, CancellationToken.None),
                _log, token);
            // The runner is shared across reconnects and stays tied to the camera token, so
            // detection state outlives a dropped socket.
            var detection = DetectionFor(token);

            try
            {
                ws.Options.SetRequestHeader(EdgeSecretHeader, _secret);
                _log.LogInformation("[{Token}] Connecting to {Host}…", Short(token), new Uri(wsUrl).Host);
                await ws.ConnectAsync(new Uri(wsUrl), ct);
                _log.LogInformation("[{Token}] Connected.", Short(token));

                // Backoff restarts only after a connect succeeds. A socket that connects and then
                // drops at once will therefore retry after about two seconds again.
                attempt = 0;
                _state?.SetConnected(token, true);

                // Advertise what this process supports, and keep advertising it: the set can change
                // for the whole life of the socket.
                var announced = CurrentAnnouncement();
                await SendHelloAsync(ws, sendLock, announced, ct);

                // Live forwarding via the camera provider events.
                void OnData(Guid t, byte[] data, bool isBinary, bool isKeyframe)
                {
                    // The handlers are shared provider events for all cameras, so each one filters
                    // on its own token and drops data while the socket is not open.
                    if (t != token || ws.State != WebSocketState.Open)
                    {
                        return;
                    }
                    // Each chunk is sent unawaited so the provider's event thread never waits on
                    // the network; ordering is left to the send lock.
                    _ = SendChunkAsync(ws, sendLock, data, isBinary, isKeyframe, token);
                }
                // Snapshots go to the camera's detection runner, which hands them to the sender.
                void OnSnapshot(Guid t, byte[] jpeg)
                {
                    if (t != token || ws.State != WebSocketState.Open)
                    {
                        return;
                    }
                    detection.OnSnapshot(jpeg, snapshots);
                }

                // Handlers are attached only after the hello is sent, so the server always sees
                // the hello before any camera data.
                _provider.DataReady += OnData;
                _provider.SnapshotReady += OnSnapshot;

                try
                {
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var keepalive = KeepaliveLoopAsync(ws, sendLock, linked.Token);
                    var receive = ReceiveLoopAsync(ws, sendLock, token, ct, linked.Token);
                    var capabilities = CapabilityLoopAsync(ws, sendLock, announced, token, linked.Token);

                    // Whichever loop ends first ends the connection, and cancelling the linked
                    // token stops the other two.
                    await Task.WhenAny(keepalive, receive, capabilities);
                    linked.Cancel();
                }
                finally
                {
                    // Detaching must happen in finally. Otherwise handlers from a dead socket
                    // would pile up on the provider across reconnects.
                    _provider.DataReady -= OnData;
                    _provider.SnapshotReady -= OnSnapshot;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "[{Token}] WebSocket error.", Short(token));
            }
            finally
            {
                _state?.SetConnected(token, false);
            }

            if (ct.IsCancellationRequested)
            {
                break;
            }

            attempt++;
            var delay = BackoffDelay(attempt, _maxBackoffSeconds);
            // Logging is done for the first five attempts and then every tenth, so a long outage
            // does not flood the log.
            if (attempt <= 5 || attempt % 10 == 0)
            {
                _log.LogInformation("[{Token}] Reconnect in {Delay:0} s… (attempt {Attempt})",
                    Short(token), delay, attempt);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private string BuildWsUrl(Guid token) =>
        EdgeServerUrl.WebSocket(_cyrerixUrl, $"edge/{token}", keepBasePath: false).AbsoluteUri;

    private static async Task SendLockedAsync(
        WebSocket ws, SemaphoreSlim sendLock, byte[] bytes, WebSocketMessageType type, CancellationToken ct)
    {
        await sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(bytes, type, endOfMessage: true, ct);
        }
        finally
        {
            sendLock.Release();
        }
    }

    private static Task SendHelloAsync(
        WebSocket ws, SemaphoreSlim sendLock, EdgeCapabilities announced, CancellationToken ct)
    {
        var hello = EdgeJson.Serialize(new EdgeHello(
            AppInfo.Version,
            announced.Capabilities,
            3,
            RuntimeInformation.RuntimeIdentifier,
            Type: "hello",
            Detector: announced.Detector));
        return SendLockedAsync(ws, sendLock, Encoding.UTF8.GetBytes(hello), WebSocketMessageType.Text, ct);
    }

    /// <summary>
    /// The capability set this process can offer right now — detection only when the detector is
    /// actually available, so a broken model configuration is never announced.
    /// </summary>
    internal EdgeCapabilities CurrentAnnouncement() => _detector.IsAvailable
        ? new EdgeCapabilities([.. _capabilities, DetectionCapability],
            new EdgeDetectorInfo(_detector.ModelId, _detector.Status.Provider, _detectionMinIntervalSeconds))
        : new EdgeCapabilities(_capabilities);

    /// <summary>The announcement to send because <paramref name="announced"/> changed, or null.</summary>
    internal EdgeCapabilities? CapabilityChange(EdgeCapabilities announced)
    {
        var now = CurrentAnnouncement();
        // The capability list is compared in order, so a reordered list counts as a change and is
        // announced again.
        return now.Capabilities.SequenceEqual(announced.Capabilities) && now.Detector == announced.Detector
            ? null
            : now;
    }

    /// <summary>
    /// Re-announces capabilities when they change. The same task also terminates the wait-for-any
    /// loop when the connection closes, so a reconnect starts from a fresh announcement.
    /// </summary>
    private async Task CapabilityLoopAsync(
        WebSocket ws, SemaphoreSlim sendLock, EdgeCapabilities announced, Guid token, CancellationToken ct)
    {
        // The loop also exits when the socket leaves the Open state, which ends the WhenAny wait
        // even if receive is still blocked.
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            await Task.Delay(CapabilityPollInterval, _time, ct);

            if (CapabilityChange(announced) is not { } change)
            {
                continue;
            }

            var announcement = EdgeJson.Serialize(change);
            await SendLockedAsync(ws, sendLock, Encoding.UTF8.GetBytes(announcement), WebSocketMessageType.Text, ct);
            // The baseline is updated only after a successful send. If the send throws, the
            // connection ends and the next connection sends a fresh hello instead.
            announced = change;
            _log.LogInformation("[{Token}] Capabilities announced: {Capabilities}.",
                Short(token), string.Join(", ", change.Capabilities));
        }
    }

    private async Task SendChunkAsync(
        WebSocket ws, SemaphoreSlim sendLock, byte[] data, bool isBinary, bool isKeyframe, Guid token)
    {
        try
        {
            if (!isBinary)
            {
                // JSON-RPC responses still travel as text; they are not camera data.
                await SendLockedAsync(ws, sendLock, data, WebSocketMessageType.Text, CancellationToken.None);
                return;
            }

            var flags = isKeyframe ? EdgeFrameFlags.Keyframe : EdgeFrameFlags.None;
            await SendLockedAsync(ws, sendLock, EdgeFraming.Frame(flags, data), WebSocketMessageType.Binary, CancellationToken.None);
        }
        // A live frame that misses its socket is simply not delivered: the connection is on its way
        // out and the reconnect loop handles it. Anything else is not caught here.
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            _log.LogDebug(ex, "[{Token}] Live chunk not sent: connection closed.", Short(token));
        }
    }

    private async Task ReceiveLoopAsync(
        WebSocket ws, SemaphoreSlim sendLock, Guid token, CancellationToken stopping, CancellationToken ct)
    {
        var scratch = new byte[8 * 1024];

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            WebSocketMessageReader.Message? msg;
            try
            {
                // Incoming messages are capped at 64 KiB, and the 8 KiB scratch buffer is reused
                // for each read.
                msg = await WebSocketMessageReader.ReadAsync(
                    ws, scratch, _ => 64 * 1024, ct);
            }
            catch (WebSocketMessageTooLargeException ex)
            {
                _log.LogWarning("[{Token}] {Message} Closing the connection.", Short(token), ex.Message);
                try
                {
                    await ws.CloseAsync(
                        WebSocketCloseStatus.MessageTooBig, "message too large", CancellationToken.None);
                }
                catch (WebSocketException) { /* the socket may already be gone */ }
                break;
            }

            // A null message means the peer closed the socket.
            if (msg is null)
            {
                break;
            }

            // Binary messages from the server are ignored; only text messages carry JSON control
            // messages.
            if (msg.Value.Type != WebSocketMessageType.Text)
            {
                continue;
            }

            var json = Encoding.UTF8.GetString(msg.Value.Payload.Span);
            var typeName = EdgeJson.TypeOf(json);

            // Unknown or missing type names are ignored, so newer server messages do not break an
            // older edge.
            if (typeName == "command")
            {
                HandleCommand(token, json);
            }
            else if (typeName == "config")
            {
                await HandleConfigAsync(token, json);
            }
            else if (typeName == "update")
            {
                HandleUpdateHint(token, json);
            }
            else if (typeName == "clip")
            {
                // This call is awaited but only starts the upload. The upload itself runs
                // detached, so the receive loop is not held.
                await HandleClipAsync(ws, sendLock, token, json, stopping, ct);
            }
        }
    }

    private static async Task KeepaliveLoopAsync(WebSocket ws, SemaphoreSlim sendLock, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);
            if (ws.State != WebSocketState.Open)
            {
                break;
            }

            var keepalive = EdgeJson.Serialize(new EdgeKeepalive("keepalive"));
            await SendLockedAsync(ws, sendLock, Encoding.UTF8.GetBytes(keepalive), WebSocketMessageType.Text, ct);
        }
    }

    private void HandleCommand(Guid token, string json)
    {
        try
        {
            var cmd = EdgeJson.Deserialize<EdgeCommand>(json);
            if (cmd is null)
            {
                return;
            }

            _log.LogInformation("[{Token}] Command received: {Action}", Short(token), cmd.Action);

            switch (cmd.Action)
            {
                case "start":
                    // The demand is recorded before the provider acts, so the state shows the
                    // request even if the provider call later fails.
                    _state?.SetLiveDemanded(token, true);
                    _ = RunProviderActionAsync(token, "start", () => _provider.SetLiveDemandAsync(true));
                    break;
                case "stop":
                    _state?.SetLiveDemanded(token, false);
                    _ = RunProviderActionAsync(token, "stop", () => _provider.SetLiveDemandAsync(false));
                    break;
                default:
                    _log.LogDebug("[{Token}] Unknown command action: {Action}", Short(token), cmd.Action);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "[{Token}] Failed to parse command.", Short(token));
        }
    }

    // fire-and-forget from the receive loop: a failing provider must not be awaited there and must
    // not kill the connection; the error surfaces in the log only.
    private async Task RunProviderActionAsync(Guid token, string action, Func<Task> run)
    {
        try
        {
            await run();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[{Token}] Command {Action} failed.", Short(token), action);
        }
    }

    private async Task HandleConfigAsync(Guid token, string json)
    {
        try
        {
            var cfg = EdgeJson.Deserialize<EdgeConfig>(json);
            if (cfg is null)
            {
                return;
            }

            _log.LogInformation("[{Token}] Config received.", Short(token));
            // Detection is configured before the provider applies the new camera settings.
            DetectionFor(token).Configure(cfg.Detection);
            // A provider failure here is caught below, and then the clip ring is not updated for
            // this message.
            await _provider.ApplyConfigAsync(cfg.RtspUrl, cfg.SnapshotIntervalSeconds);

            if (_provider is IClipProvider clips)
            {
                var ring = _clipOptions.Ring(cfg.Clips);
                if (ring is null)
                {
                    // A null ring means clips are off for this camera; later clip commands then
                    // fall back to the ten-minute ceiling and fail at OpenClip.
                    _clipRings.TryRemove(token, out _);
                }
                else
                {
                    _clipRings[token] = ring;
                }
                await clips.ApplyClipConfigAsync(ring);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "[{Token}] Failed to apply config message.", Short(token));
        }
    }

    /// <summary>
    /// Starts an upload for a clip the server asked for (or extends a running one). Reports a failed
    /// start with the reason, because an upload nobody acknowledges would leave the server waiting
    /// for frames to a clip id it never had.
    /// </summary>
    private async Task HandleClipAsync(
        WebSocket ws, SemaphoreSlim sendLock, Guid token, string json, CancellationToken stopping, CancellationToken ct)
    {
        EdgeClipCommand cmd;
        try
        {
            // A JSON "null" deserializes to null despite the ! operator, and the check below
            // catches it.
            cmd = EdgeJson.Deserialize<EdgeClipCommand>(json)!;
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[{Token}] Malformed clip message ignored.", Short(token));
            return;
        }
        if (cmd is null)
        {
            return;
        }

        var problem = StartOrExtendClip(token, cmd, stopping);
        if (problem is null)
        {
            return;
        }

        _log.LogWarning("[{Token}] Clip {ClipId} not recorded: {Reason}.", Short(token), cmd.ClipId, problem);
        try
        {
            var failed = EdgeJson.Serialize(new EdgeClipFailed(cmd.ClipId, problem, "clipFailed"));
            await SendLockedAsync(ws, sendLock, Encoding.UTF8.GetBytes(failed), WebSocketMessageType.Text, ct);
        }
        // A failure notice that misses its socket is no worse off than any other: the connection is
        // on its way out.
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException
            or InvalidOperationException or OperationCanceledException)
        {
            _log.LogDebug(ex, "[{Token}] clipFailed for clip {ClipId} not sent: connection closed.",
                Short(token), cmd.ClipId);
        }
    }

    /// <summary>
    /// Registers a new upload or extends a running one. Returns the reason when nothing was started.
    /// The clip id is the only identity: a command repeated over a reconnect finds its upload again.
    /// </summary>
    private string? StartOrExtendClip(Guid token, EdgeClipCommand cmd, CancellationToken stopping)
    {
        // The ring's MaxClip bounds both lead and until. Without a ring, a ten-minute ceiling
        // applies; for example, a 900000 ms request is cut to 600000 ms.
        var ceiling = _clipRings.TryGetValue(token, out var ring) ? ring.MaxClip : TimeSpan.FromMinutes(10);

        // Clamped, not trusted: a bad server must not make the edge buffer an unbounded clip.
        var lead = ClampMs(cmd.LeadMs, ceiling);
        var until = ClampMs(cmd.UntilMs, ceiling);

        EdgeClipUploader upload;
        // The lock makes lookup, the count check and registration one step, so two identical
        // commands cannot start two uploads or exceed the limit.
        lock (_clipGate)
        {
            if (_clipUploads.TryGetValue(cmd.ClipId, out var existing))
            {
                // An extension uses the clamped until, but the lead of a running upload stays as
                // it was when the upload started.
                existing.Tap.ExtendTo(until);
                _log.LogDebug("[{Token}] Clip {ClipId} extended to {Until:0.0} s from now.",
                    Short(token), cmd.ClipId, until.TotalSeconds);
                return null;
            }

            // A limit of zero or below still allows one upload.
            if (_clipUploads.Count >= Math.Max(1, _clipOptions.MaxConcurrentUploads))
            {
                return "too many clips uploading at once";
            }

            if (_provider is not IClipProvider clips
                || clips.OpenClip(lead, until) is not { } tap)
            {
                return "this camera keeps no clip ring";
            }

            upload = new EdgeClipUploader(_cyrerixUrl, token, _secret, cmd.ClipId, tap, ceiling, _log);
            _clipUploads[cmd.ClipId] = upload;
        }

        _log.LogInformation("[{Token}] Clip {ClipId}: uploading {Lead:0.0} s of pre-roll, then live until {Until:0.0} s from now.",
            Short(token), cmd.ClipId, upload.Tap.Lead.TotalSeconds, until.TotalSeconds);

        // Detached from the receive loop: an upload is long-running HTTP streaming and must not hold
        // up the config and command traffic sharing the socket.
        _ = Task.Run(() => RunClipUploadAsync(upload, stopping), CancellationToken.None);
        return null;
    }

    private async Task RunClipUploadAsync(EdgeClipUploader upload, CancellationToken stopping)
    {
        try
        {
            await upload.RunAsync(stopping);
        }
        finally
        {
            // Removal is by key and value, so a later upload reusing the same clip id is not
            // removed by an older one finishing.
            _clipUploads.TryRemove(new KeyValuePair<int, EdgeClipUploader>(upload.ClipId, upload));
        }
    }

    /// <summary>
    /// The value is widened to long before clamping; negative milliseconds become zero. For
    /// example, ClampMs(-5, 10 min) gives 0 and ClampMs(700000, 10 min) gives 600000 ms.
    /// </summary>
    private static TimeSpan ClampMs(int ms, TimeSpan max) =>
        TimeSpan.FromMilliseconds(Math.Clamp((long)ms, 0, (long)max.TotalMilliseconds));

    /// <summary>Number of clip uploads still running.</summary>
    internal int RunningClipUploads => _clipUploads.Count;

    // The server tells the edge which version it runs; the edge updater follows it.
    private void HandleUpdateHint(Guid token, string json)
    {
        try
        {
            var hint = EdgeJson.Deserialize<EdgeUpdateHint>(json);
            if (hint is null || string.IsNullOrWhiteSpace(hint.ServerVersion))
            {
                return;
            }

            _log.LogInformation("[{Token}] Server runs Cyrerix {ServerVersion}; this edge runs {Version}. The edge updater will follow.",
                Short(token), hint.ServerVersion, AppInfo.Version);
            // The server version is passed as both arguments.
            _state?.SetUpdateHint(hint.ServerVersion, hint.ServerVersion);
        }
        catch (JsonException ex)
        {
            _log.LogDebug(ex, "[{Token}] Malformed update message ignored.", Short(token));
        }
    }

    private static double BackoffDelay(int attempt, int max)
    {
        // The delay is 2^attempt plus up to one second of jitter, capped at max and then raised to
        // at least two seconds. Attempt 1 gives at least 2 s, attempt 3 about 8–9 s, and attempt 6
        // or later with max 60 gives 60 s. If max is below 2, the floor of 2 wins.
        var raw = Math.Min(Math.Pow(2, attempt) + Random.Shared.NextDouble(), max);
        return Math.Max(raw, 2);
    }

    /// <summary>The runner of a camera. Created before any connection so a frame arriving early has somewhere to go.</summary>
    private EdgeDetectionRunner DetectionFor(Guid token) => _detection.GetOrAdd(token,
        t => new EdgeDetectionRunner(t, _detector, _detectionMinIntervalSeconds, _time, _log, _state));

    internal static readonly string[] Capabilities = ["camera", "snapshot", "update"];

    /// <summary>
    /// Only the first eight hex digits of the GUID are kept for log prefixes.
    /// </summary>
    private static string Short(Guid g) => g.ToString()[..8];
}
