using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Cyrerix.Edge;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Clips;
using Cyrerix.Services.Detection;
using Cyrerix.Updater;

namespace Cyrerix.Frontends;

public static class BridgeFrontend
{
    public const string EdgeSecretHeader = "X-Edge-Secret";

    /// <summary>Name of the <c>/edge</c> endpoint's rate-limit policy (for
    /// <c>RequireRateLimiting</c>).</summary>
    public const string EdgeConnectRateLimitPolicy = "edge-connect";

    /// <summary>Edge connect attempts allowed per sensor per <see cref="EdgeConnectWindow"/>.</summary>
    public const int EdgeConnectPermits = 600;

    /// <summary>
    /// True when the request either has no <c>Origin</c> header (a native client, not a
    /// browser) or its authority matches the request's own host or <c>AppBaseUrl</c>'s
    /// (case-insensitive).
    /// </summary>
    internal static bool IsSameOrigin(HttpContext ctx)
    {
        // An absent Origin header yields an empty string here, and that case is let through as a
        // non-browser client.
        string origin = ctx.Request.Headers.Origin.ToString();
        if (string.IsNullOrEmpty(origin))
            return true;
        // An Origin that is present but not an absolute URI, such as the literal "null", is
        // refused rather than treated as absent.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri))
            return false;
        if (string.Equals(originUri.Authority, ctx.Request.Host.Value, StringComparison.OrdinalIgnoreCase))
            return true;

        // A missing AppBaseUrl becomes "", which fails TryCreate, so then only the request's own
        // host can match.
        string appBase = ctx.RequestServices
            .GetRequiredService<Microsoft.Extensions.Configuration.IConfiguration>()["AppBaseUrl"] ?? "";
        return Uri.TryCreate(appBase, UriKind.Absolute, out Uri? appUri)
            && string.Equals(originUri.Authority, appUri.Authority, StringComparison.OrdinalIgnoreCase);
    }

    public static void MapBridgeEndpoints(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app)
    {
        // /edge — the edge box → server: receives MPEG-TS frames and snapshots, and receives its
        // config on connect. Edge connect attempts are rate-limited before the handler ever runs.
        app.MapGet("/edge/{token:guid}", HandleEdgeWebSocket).AllowAnonymous()
           .RequireRateLimiting(EdgeConnectRateLimitPolicy);

        // /stream-ws/{sensorId} — the browser viewer for a given sensor
        app.MapGet("/stream-ws/{sensorId:int}", HandleViewerWebSocket).RequireAuthorization();
    }

    // ── Edge handler ──────────────────────────────────────────────────────────

    /// <summary>Window over which the per-sensor edge connect rate limit is enforced;
    /// <see cref="EdgeConnectPermits"/> connect attempts are allowed per window.</summary>
    public static readonly TimeSpan EdgeConnectWindow = TimeSpan.FromMinutes(5);

    private static async Task HandleEdgeWebSocket(Guid token, HttpContext ctx, SensorCache sensorCache,
        BridgeConnectionManager bridgeManager, SensorUpdateService updateService,
        SnapshotIngestService snapshots,
        IServiceScopeFactory scopeFactory, ILogger<BridgeConnectionManager> log)
    {
        // Authentication runs before the WebSocket check, so an unknown token gets 404 even on a
        // plain HTTP request.
        EdgeCameraAuth auth = await EdgeAuth.VerifyCameraAsync(ctx, token, log, "connection");
        if (!auth.Ok)
        {
            ctx.Response.StatusCode = auth.Status switch
            {
                EdgeAuthStatus.UnknownToken => 404,
                EdgeAuthStatus.BadSecret    => 401,
                _                           => 403,
            };
            return;
        }
        SensorCache.Entry cached = auth.Camera!;

        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 426;
            ctx.Response.Headers.Upgrade = "websocket";
            return;
        }

        // The socket is accepted before the single-edge check so that a second edge gets a proper
        // close frame with a reason instead of an HTTP error.
        WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        BridgeSession? session = bridgeManager.TrySetBridgeSocket(token, ws);
        if (session == null)
        {
            log.LogWarning("[Edge] {Token} already has a connected edge — rejecting second connection from {Remote}",
                token.ToString()[..8], ctx.Connection.RemoteIpAddress);
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "edge already connected", CancellationToken.None);
            return;
        }

        // The source the ingest path checks snapshots against (the connection IP is the edge's own).
        string remoteIp = Services.IngestSource.IpOf(ctx.Connection.RemoteIpAddress);

        // Mark connected now that the socket is established, before sending config.
        using (var markScope = scopeFactory.CreateScope())
        {
            var data = markScope.ServiceProvider.GetRequiredService<SensorDataService>();
            // Status is written before the config push, so the sensor shows as connected even if
            // the send below fails.
            await data.UpdateSensorStatusAsync(cached.Id, SensorStatus.Online);

            // The live RTSP source comes from the live camera config; the detection config is
            // re-read from the cache so toggles made since the snapshot reach the edge in this push.
            LiveCameraConfig? live = await data.GetLiveCameraConfigAsync(token);
            // A missing live config still sends a config, with an empty RTSP URL and no snapshot
            // interval.
            string configJson = EdgeJson.Serialize(
                bridgeManager.BuildConfig(token, live?.RtspUrl ?? "", live?.SnapshotIntervalSeconds,
                    (sensorCache.GetById(cached.Id) ?? cached).Detection));
            var configBytes = System.Text.Encoding.UTF8.GetBytes(configJson);
            try
            {
                await ws.SendAsync(configBytes, WebSocketMessageType.Text, endOfMessage: true, ctx.RequestAborted);
            }
            catch (Exception sendEx) when (sendEx is WebSocketException or OperationCanceledException)
            {
                // The edge dropped the connection (or its request aborted) between Accept and
                // this first send.
                log.LogDebug(sendEx, "[Edge] {Token} closed before the config push.", token.ToString()[..8]);
            }
        }
        // Viewers are notified only after the config scope is disposed, so the status write is
        // already saved.
        await updateService.NotifyAsync(cached.TenantId, cached.Id);

        log.LogInformation("[Edge] {Token} connected (sensor {Id}).", token.ToString()[..8], cached.Id);

        try
        {
            // The finally below runs on every exit from the loop, including exceptions the loop
            // does not catch, so the sensor is always marked disconnected.
            await ReceiveEdgeLoopAsync(ws, token, session, cached, sensorCache, remoteIp, updateService, snapshots,
                ctx.RequestServices, log, ctx.RequestAborted);
        }
        finally
        {
            // Passing ws lets the manager remove only this socket, not one that replaced it.
            bridgeManager.RemoveBridgeSocket(token, ws);

            using var scope = scopeFactory.CreateScope();
            var data = scope.ServiceProvider.GetRequiredService<SensorDataService>();
            await data.UpdateSensorStatusAsync(cached.Id, SensorStatus.Offline);
            await updateService.NotifyAsync(cached.TenantId, cached.Id);

            log.LogInformation("[Edge] {Token} disconnected.", token.ToString()[..8]);
        }
    }

    /// <summary>
    /// The edge's receive loop: routes text control messages to the session/DB and accepts MPEG-TS
    /// chunks and JPEG snapshots as binary. Returns when the socket closes.
    /// </summary>
    private static async Task ReceiveEdgeLoopAsync(WebSocket ws, Guid token, BridgeSession session,
        SensorCache.Entry cached, SensorCache sensorCache, string remoteIp, SensorUpdateService updateService,
        SnapshotIngestService snapshots, IServiceProvider services, ILogger log, CancellationToken ct)
    {
        // 128 KiB is only the read chunk; whole messages are assembled up to the per-type caps
        // below.
        byte[] buf = new byte[128 * 1024];
        // Visibility for a broken ingest secret: a sender whose detection headers are rejected
        // would otherwise just lose every detection silently.
        // Warn on the first rejection, then at most once a minute with a running count.
        var rejectedHeaders = new HeaderRejections(token, log);

        // The freshest cache entry for this sensor, falling back to the one seen at connect.
        SensorCache.Entry CurrentCached() => sensorCache.GetById(cached.Id) ?? cached;

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            // Text messages carry small JSON control data, so the tighter 64 KiB text cap applies.
            // Binary messages carry stream chunks and inline snapshots, bounded at 4 MiB instead.
            WebSocketMessageReader.Message? msg;
            try
            {
                // Binary cap is 4 * 1024 * 1024 = 4,194,304 bytes; text cap is 64 * 1024 = 65,536
                // bytes.
                msg = await WebSocketMessageReader.ReadAsync(ws, buf,
                    type => type == WebSocketMessageType.Binary
                        ? 4 * 1024 * 1024
                        : 64 * 1024,
                    ct);
            }
            catch (WebSocketMessageTooLargeException tooLarge)
            {
                log.LogWarning("[Edge] {Token}: {Message} Closing the connection.",
                    token.ToString()[..8], tooLarge.Message);
                try { await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large", CancellationToken.None); }
                catch (WebSocketException) { /* already closed */ }
                break;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                log.LogDebug(ex, "[Edge] {Token}: receive ended.", token.ToString()[..8]);
                break;
            }

            // A null message means a close was received; the close is echoed only when the edge
            // started it, since otherwise the handshake is already under way.
            if (msg == null) // Connection closed cleanly by the edge
            {
                if (ws.State != WebSocketState.CloseReceived) break;
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                catch (WebSocketException) { /* already closed */ }
                break;
            }

            if (msg.Value.Type == WebSocketMessageType.Binary)
            {
                // Frames that cannot be parsed come back as Invalid and are dropped without
                // logging, so a bad frame never ends the connection.
                switch (ClassifyBinary(msg.Value.Payload, out bool isKeyframe, out ReadOnlyMemory<byte> payload))
                {
                    case EdgeBinaryKind.Invalid:
                        // Not a frame this server can use; drop it.
                        break;

                    case EdgeBinaryKind.Snapshot:
                        await snapshots.IngestAsync(CurrentCached(), payload, remoteIp);
                        break;

                    case EdgeBinaryKind.AnalysedSnapshot:
                        // One frame = picture + detections. A rejected header with a picture kept
                        // degrades to a plain snapshot.
                        if (EdgeDetectionCodec.TryDecode(payload, out EdgeDetectionHeader? det,
                                out ReadOnlyMemory<byte> picture, out string? headerError))
                        {
                            // Each ingest re-reads the cache so settings changed during the
                            // connection apply to later frames.
                            await snapshots.IngestAsync(CurrentCached(), picture, remoteIp, det);
                        }
                        else
                        {
                            // The report notes whether the picture survived, so the log says
                            // whether the frame was kept or dropped.
                            rejectedHeaders.Report(headerError!, picture.Length > 0);
                            if (picture.Length > 0)
                                await snapshots.IngestAsync(CurrentCached(), picture, remoteIp);
                        }
                        break;

                    case EdgeBinaryKind.TsChunk:
                        // ToArray copies the chunk out of the shared receive buffer, which the
                        // next read overwrites.
                        session.FeedChunk(payload.ToArray(), isKeyframe, false);
                        break;
                }
            }
            else if (msg.Value.Type == WebSocketMessageType.Text)
            {
                // Text messages are decoded as UTF-8; invalid bytes become replacement characters
                // rather than throwing.
                string json = System.Text.Encoding.UTF8.GetString(msg.Value.Payload.Span);
                try
                {
                    // Unknown message types fall through silently, so newer edges can send types
                    // this server ignores.
                    switch (EdgeJson.TypeOf(json))
                    {
                        case "status":
                            await updateService.NotifyAsync(cached.TenantId, cached.Id);
                            break;

                        case "hello":
                            await HandleEdgeHelloAsync(json, token, session, cached, updateService, log);
                            break;

                        case "capabilities":
                            await HandleEdgeCapabilitiesAsync(json, token, session, cached, updateService, log);
                            break;

                        case "clipFailed":
                            HandleEdgeClipFailed(json, token, cached, services, log);
                            break;
                    }
                }
                catch (System.Text.Json.JsonException ex)
                {
                    // Only JSON errors are caught here; any other exception from a handler leaves
                    // the loop and ends the connection.
                    log.LogDebug(ex, "[Edge] {Token}: malformed control message ignored.", token.ToString()[..8]);
                }
            }
        }
    }

    /// <summary>
    /// Handles an edge's <c>hello</c> — also sent on every reconnect: stores what the edge runs on
    /// the session, and offers an update if the connecting edge is older than this server.
    /// </summary>
    private static async Task HandleEdgeHelloAsync(string json, Guid token, BridgeSession session,
        SensorCache.Entry cached, SensorUpdateService updateService, ILogger log)
    {
        var hello = EdgeJson.Deserialize<EdgeHello>(json);
        if (hello == null)
            return;
        // A hello without a protocol counts as protocol 1, which is below the supported minimum of
        // 2 and only logs a warning; the edge is not disconnected.
        int protocol = hello.Protocol ?? 1;   // a hello body without "protocol" = the minimal shape
        var capabilities = SanitizeCapabilities(hello.Capabilities);
        // Detector metadata is meaningless without the "detection" capability it belongs to.
        var detector = SanitizeDetector(capabilities, hello.Detector);
        // Each hello replaces the stored edge info as a whole, since hello is sent again on every
        // reconnect.
        session.SetEdgeInfo(new BridgeSession.EdgeInfo(
            Version: hello.Version,
            Protocol: protocol,
            Rid: hello.Rid,
            ConnectedAtUtc: DateTime.UtcNow,
            Capabilities: capabilities,
            Detector: detector));
        await updateService.NotifyAsync(cached.TenantId, cached.Id);

        if (protocol < 2)
        {
            log.LogWarning(
                "[Edge] {Token} runs Cyrerix {Version} with protocol {Protocol}; this server supports " +
                "protocol {Min} and newer. Update the edge — some features (snapshots, updates) will not work.",
                token.ToString()[..8], hello.Version, protocol, 2);
        }
        else
        {
            log.LogInformation("[Edge] {Token} runs Cyrerix {Version} (protocol {Protocol}, {Rid}; {Capabilities}).",
                token.ToString()[..8], hello.Version, protocol, hello.Rid ?? "unknown platform",
                string.Join(", ", capabilities));
        }

        // Offer the update right away if the connecting edge is older than this server.
        if (SemVersion.TryParse(hello.Version, out var edgeVersion)
            && SemVersion.TryParse(AppInfo.Version, out var serverVersion)
            && serverVersion > edgeVersion)
        {
            await session.SendUpdateHintAsync(AppInfo.Version);
        }
    }

    /// <summary>
    /// Handles an edge's <c>capabilities</c> announce, sent when its capabilities change after
    /// connect. Folds the fresh list into the stored <see cref="BridgeSession.EdgeInfo"/>
    /// (<c>hello</c> fields are left alone) and logs when object detection appears or goes away.
    /// </summary>
    private static async Task HandleEdgeCapabilitiesAsync(string json, Guid token, BridgeSession session,
        SensorCache.Entry cached, SensorUpdateService updateService, ILogger log)
    {
        var caps = EdgeJson.Deserialize<EdgeCapabilities>(json);
        // A capabilities message that arrives before any hello is ignored, because there is no
        // edge info to update yet.
        if (caps == null || session.Edge == null)
            return;
        // Detection is read before and after the update so that only a real change is logged.
        bool hadDetection = session.EdgeHas("detection");
        var capabilities = SanitizeCapabilities(caps.Capabilities);
        session.UpdateEdgeCapabilities(capabilities, SanitizeDetector(capabilities, caps.Detector));
        await updateService.NotifyAsync(cached.TenantId, cached.Id);

        bool hasDetection = session.EdgeHas("detection");
        if (hasDetection != hadDetection)
        {
            log.LogInformation("[Edge] {Token} {Change} object detection ({Model}, {Provider}).",
                token.ToString()[..8], hasDetection ? "now offers" : "no longer offers",
                session.Edge?.Detector?.ModelId ?? "no model", session.Edge?.Detector?.Provider ?? "no provider");
        }
    }

    /// <summary>
    /// Trust-boundary bounds the server applies to every edge-supplied capability list — so one
    /// malformed entry can't make <c>EdgeHas</c> match an unexpected token, nor let a large blob
    /// balloon memory or the session state.
    /// </summary>
    private const int MaxCapabilities = 32;
    private const int MaxCapabilityLength = 32;

    /// <summary>
    /// Entries must be 1–32 characters from ASCII letters, digits, '-', '.' and '_'. Duplicates are
    /// removed ignoring case, the first spelling is kept, and at most 32 entries survive.
    /// </summary>
    internal static IReadOnlyList<string> SanitizeCapabilities(IEnumerable<string> capabilities)
        => capabilities is null
            ? Array.Empty<string>()
            : capabilities.OfType<string>()        // null entries inside the array itself
                .Where(c => c.Length is > 0 and var n && n <= MaxCapabilityLength
                            && c.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxCapabilities)
                .ToArray();

    /// <summary>
    /// Caps the edge-owned detector metadata: dropped when the detection capability it belongs
    /// to wasn't announced. Strings are length-capped; the interval is clamped into 1–3600 s.
    /// </summary>
    internal static EdgeDetectorInfo? SanitizeDetector(IReadOnlyList<string> capabilities, EdgeDetectorInfo? detector)
        => detector is null || !capabilities.Contains("detection", StringComparer.OrdinalIgnoreCase)
            ? null
            : new EdgeDetectorInfo(
                ModelId: SanitizeString(detector.ModelId, 64) ?? "",
                Provider: SanitizeString(detector.Provider, 32),
                MinIntervalSeconds: Math.Clamp(detector.MinIntervalSeconds, 1, 3600));

    /// <summary>Length-caps an edge-supplied display string, dropping control characters.</summary>
    internal static string? SanitizeString(string? s, int max)
        => s is null ? null : new string(s.Where(ch => !char.IsControl(ch)).Take(max).ToArray());

    /// <summary>
    /// Handles an edge's <c>clipFailed</c> message — the edge tried to start a clip and couldn't:
    /// reports the failure to the clip recorder right away.
    /// </summary>
    private static void HandleEdgeClipFailed(string json, Guid token, SensorCache.Entry cached,
        IServiceProvider services, ILogger log)
    {
        var failed = EdgeJson.Deserialize<EdgeClipFailed>(json);
        if (failed == null)
            return;

        string reason = SanitizeClipReason(failed.Reason);
        log.LogInformation(
            "[Edge] {Token}: the edge could not record clip {ClipId}: {Reason}",
            token.ToString()[..8], failed.ClipId, reason);

        // GetService returns null when no recorder is registered, and the failure is then only
        // logged.
        services.GetService<IClipRecorder>()?.EdgeFailed(cached.Id, failed.ClipId, reason);
    }

    /// <summary>
    /// Trust-boundary bound for the edge-supplied <c>clipFailed</c> reason: it ends up in the log
    /// and the clip record, so an edge must not be able to pump an unbounded string (or one with
    /// control characters / line breaks) through this path.
    /// </summary>
    internal const int MaxClipReasonLength = 200;

    internal static string SanitizeClipReason(string? reason)
    {
        // Control characters are removed before the 200-character cut, so the result holds up to
        // 200 visible characters. For example, 300 letters become 200, and a reason that is only
        // whitespace becomes "no reason given".
        string cleaned = new((reason ?? "").Where(ch => !char.IsControl(ch)).Take(MaxClipReasonLength).ToArray());
        return cleaned.Trim() is { Length: > 0 } trimmed ? trimmed : "no reason given";
    }

    /// <summary>
    /// Tracks an edge's invalid detection headers: warns on the first rejection, then at most once
    /// a minute with a running count (warning on every one would drown the log).
    /// </summary>
    private sealed class HeaderRejections
    {
        private readonly Guid     _token;
        private readonly ILogger  _log;
        private          long     _count;
        private          DateTime _lastWarnUtc = DateTime.MinValue;

        public HeaderRejections(Guid token, ILogger log)
        {
            _token = token;
            _log   = log;
        }

        public void Report(string error, bool keptPicture)
        {
            // The count covers the whole connection and is never reset; the one-minute limit
            // governs only the warnings.
            _count++;
            var now = DateTime.UtcNow;
            string what = keptPicture
                ? "the picture is kept without detections"
                : "the frame is dropped";

            // _lastWarnUtc starts at MinValue, so the first rejection always warns. This class is
            // used by one receive loop only, so its fields are not synchronized.
            if (now - _lastWarnUtc >= WarnInterval)
            {
                _lastWarnUtc = now;
                _log.LogWarning("[Edge] {Token}: detection header rejected ({Error}); {What}. " +
                                "{Count} rejected on this connection.",
                    _token.ToString()[..8], error, what, _count);
            }
            else
            {
                _log.LogDebug("[Edge] {Token}: detection header rejected ({Error}); {What}.",
                    _token.ToString()[..8], error, what);
            }
        }

        private static readonly TimeSpan WarnInterval = TimeSpan.FromMinutes(1);
    }

    /// <summary>
    /// What a received binary edge message is, by its header (<see cref="EdgeFrameFlags"/>):
    /// a snapshot, an analysed snapshot (picture + detections in one frame), or an MPEG-TS chunk.
    /// Anything unparseable is <see cref="Invalid"/>.
    /// </summary>
    public enum EdgeBinaryKind { Invalid, TsChunk, Snapshot, AnalysedSnapshot }

    internal static EdgeBinaryKind ClassifyBinary(ReadOnlyMemory<byte> message,
        out bool isKeyframe, out ReadOnlyMemory<byte> payload)
    {
        isKeyframe = false;
        if (!EdgeFraming.TryParse(message, out EdgeFrameFlags flags, out payload))
            return EdgeBinaryKind.Invalid;

        // The Snapshot flag takes precedence; the Keyframe flag is read only for stream chunks,
        // and isKeyframe stays false for snapshots.
        if ((flags & EdgeFrameFlags.Snapshot) != 0)
            return (flags & EdgeFrameFlags.Detections) != 0
                ? EdgeBinaryKind.AnalysedSnapshot
                : EdgeBinaryKind.Snapshot;

        isKeyframe = (flags & EdgeFrameFlags.Keyframe) != 0;
        return EdgeBinaryKind.TsChunk;
    }

    /// <summary>
    /// Whether the calling user's tenant owns the sensor.
    /// </summary>
    internal static bool UserOwnsSensor(HttpContext ctx, SensorCache.Entry cached)
    {
        // A missing or non-numeric tenant claim fails TryParse, so the user is denied.
        string? tenant = ctx.User.FindFirst("tenant_id")?.Value;
        return int.TryParse(tenant, out int tenantId) && tenantId == cached.TenantId;
    }

    // ── Viewer handler ────────────────────────────────────────────────────────

    private static async Task HandleViewerWebSocket(int sensorId, HttpContext ctx, SensorCache sensorCache,
        BridgeConnectionManager bridgeManager, ILogger<BridgeConnectionManager> log)
    {
        var cached = sensorCache.GetById(sensorId);
        // Only live cameras have a viewer stream; any other type is answered with 404, so
        // its existence is not revealed.
        if (cached == null || cached.Type != SensorType.LiveCamera)
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        if (!UserOwnsSensor(ctx, cached))
        {
            ctx.Response.StatusCode = 403;
            return;
        }

        // The Origin check runs even though authorization is required, because browsers send
        // cookies along with cross-site WebSocket requests.
        if (!IsSameOrigin(ctx))
        {
            log.LogWarning("[Viewer] stream request for sensor {SensorId} refused: Origin {Origin} does not match this site",
                sensorId, ctx.Request.Headers.Origin.ToString());
            ctx.Response.StatusCode = 403;
            return;
        }

        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 426;
            ctx.Response.Headers.Upgrade = "websocket";
            return;
        }

        // bridgeKey = the edge token — unique per sensor.
        var session = bridgeManager.GetOrCreate(cached.Token);
        WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
        string viewerId = Guid.NewGuid().ToString();

        log.LogInformation("[Viewer] {ViewerId} connected to sensor {SensorId}.", viewerId[..8], sensorId);

        try
        {
            // AddViewer sits inside the try so that RemoveViewer and the leave notice always run
            // in pairs.
            session.AddViewer(viewerId, ws);
            bridgeManager.NotifyViewerJoined(cached.Token);

            // Viewers send nothing useful, so a 64-byte buffer only serves to notice a close or a
            // disconnect.
            byte[] buf = new byte[64];
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result;
                try { result = await ws.ReceiveAsync(buf, ctx.RequestAborted); }
                catch { break; }
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        finally
        {
            session.RemoveViewer(viewerId);
            bridgeManager.NotifyViewerLeft(cached.Token);
            log.LogInformation("[Viewer] {ViewerId} disconnected from sensor {SensorId}.", viewerId[..8], sensorId);
        }
    }
}
