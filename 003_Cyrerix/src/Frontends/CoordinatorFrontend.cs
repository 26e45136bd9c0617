using System.Net.WebSockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Edge;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Zigbee;

namespace Cyrerix.Frontends;

/// The server's end of a remote Zigbee coordinator.
///
/// An edge dials out, Kestrel accepts. One socket per coordinator upgrades, shows the edge
/// secret and says hello; the socket is then attached to ZigbeeCoordinatorHost, which handles
/// the frames. This is only the socket.
public static class CoordinatorFrontend
{
    /// An edge must say hello within this time after the socket opens.
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Bounds every message, hello included, so an edge cannot make the server buffer without
    /// limit.
    /// </summary>
    private const int MaxMessageBytes = 256 * 1024;

    public static void MapCoordinatorEndpoints(this IEndpointRouteBuilder app)
    {
        // Anonymous like the camera socket: an edge connects without a login, and the edge
        // secret is the whole authentication. Behind the edge rate limit.
        app.Map("/edge/gateway/{token:guid}", HandleAsync)
           .AllowAnonymous()
           .RequireRateLimiting("edge-update");
    }

    private static async Task HandleAsync(
        Guid token, HttpContext ctx,
        IDbContextFactory<ApplicationDbContext> dbFactory,
        ZigbeeCoordinatorHost host, ILogger<ZigbeeCoordinatorHost> log)
    {
        Coordinator? coordinator;
        // No tracking: the row is only read, and the context is released before the long-lived
        // socket.
        using (var db = await dbFactory.CreateDbContextAsync())
            coordinator = await db.Coordinators.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Token == token);

        // Unknown and deleted are not said apart: the socket is probed without a login.
        if (coordinator == null || coordinator.Kind != CoordinatorKind.Zigbee ||
            coordinator.Host != CoordinatorHost.Edge)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        // A known but disabled coordinator gets 403, after the checks that hide its existence.
        if (!coordinator.Enabled)
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Nothing further is done before the edge secret has been shown.
        var secret = ctx.Request.Headers["X-Edge-Secret"].FirstOrDefault();
        // Both sides are hashed and compared in constant time, so response timing reveals nothing
        // of the stored hash.
        if (string.IsNullOrEmpty(secret) || coordinator.EdgeSecretHash is not { } hash ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(hash), Convert.FromHexString(SensorDataService.HashEdgeSecret(secret))))
        {
            log.LogWarning("[Coordinator] {Coordinator} from {Remote} refused: missing or wrong {Header}",
                coordinator.Id, ctx.Connection.RemoteIpAddress, "X-Edge-Secret");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        // The secret is checked before the upgrade test, so a plain request never learns whether a
        // token is valid.
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            ctx.Response.Headers.Upgrade = "websocket";
            return;
        }

        // One edge per coordinator. A running coordinator is checked before the socket is
        // accepted, so a second attempt is refused without a socket to bother with.
        var runtime = host.All.FirstOrDefault(r => r.Id == coordinator.Id);
        // This check races with a concurrent attempt; AttachRemote below is what finally decides.
        if (runtime is { State: CoordinatorRunState.Running })
        {
            log.LogWarning("[Coordinator] {Coordinator} already has a connected edge; refusing {Remote}",
                coordinator.Id, ctx.Connection.RemoteIpAddress);
            ctx.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        // Disposed before the socket, since using declarations unwind in reverse order.
        await using var remote = new RemoteZigbeeCoordinator(ws, log);

        // The edge's hello is waited for first; an edge that sends none in time is dropped.
        var scratch = new byte[16 * 1024];
        using (var hello = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted))
        {
            hello.CancelAfter(HelloTimeout);
            try
            {
                var first = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => MaxMessageBytes, hello.Token);
                // Only a text message whose type is zb.hello and which decodes counts; a close or
                // anything else ends the link.
                if (first is not { Type: WebSocketMessageType.Text } ||
                    ZigbeeLink.TypeOf(first.Value.Payload.Span) != "zb.hello" ||
                    ZigbeeLink.Decode<ZigbeeLink.Hello>(first.Value.Payload.Span) is not { } hello_)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.ProtocolError, "zb.hello expected",
                        CancellationToken.None);
                    return;
                }
                log.LogInformation(
                    "[Coordinator] {Coordinator} connected: edge {Version} (link protocol {Protocol}, {Rid})",
                    coordinator.Id, hello_.Version, hello_.Protocol, hello_.Rid);
                // A newer protocol is logged but still accepted; the link goes on as version 1.
                if (hello_.Protocol > 1)
                    log.LogWarning(
                        "[Coordinator] {Coordinator}: the edge speaks a newer link protocol ({Protocol}); update this server",
                        coordinator.Id, hello_.Protocol);
            }
            catch (OperationCanceledException)
            {
                // Timeout or abort both end silently; the socket is disposed without a close
                // handshake.
                return;
            }
        }

        // A null result means the host did not take this coordinator, for example one that stopped
        // in the meantime.
        if (host.AttachRemote(coordinator.Id, remote, IngestSource.IpOf(ctx.Connection.RemoteIpAddress))
            is null)
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "coordinator not active",
                CancellationToken.None);
            return;
        }

        try
        {
            while (ws.State == WebSocketState.Open && !ctx.RequestAborted.IsCancellationRequested)
            {
                var received = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => MaxMessageBytes,
                    ctx.RequestAborted);
                if (received is null)
                    break;
                // Binary frames are read and dropped.
                if (received.Value.Type == WebSocketMessageType.Text)
                    remote.Handle(received.Value.Payload.Span);
            }
            // Completes a close the edge began; a socket closed otherwise needs no reply.
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye",
                    CancellationToken.None);
        }
        catch (WebSocketMessageTooLargeException)
        {
            await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large",
                CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            log.LogDebug(ex, "[Coordinator] {Coordinator} link closed", coordinator.Id);
        }
        finally
        {
            // Runs on every exit after attach, so pending work on the remote fails before the host
            // lets go of it.
            remote.Fail();
            host.DetachRemote(coordinator.Id, remote);
            log.LogInformation("[Coordinator] {Coordinator} disconnected", coordinator.Id);
        }
    }
}
