/*
 * Serves the WebSocket of one HTTP relay's edge. The relay is looked up by its token, and the
 * request is refused with a plain status unless the relay is an enabled HttpRelay, the edge secret
 * header matches the stored hash, the request is an upgrade and no edge is already connected.
 * After the socket is accepted, the edge must send an http.hello text message before the hello
 * timeout. Only then is the socket attached to HttpRelayHub, and each later text message goes to
 * the session the hub returns. The session is detached in finally however the read loop ends, and
 * TouchAsync runs once after attaching and once after detaching.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Edge;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Frontends;

public static partial class HttpRelayFrontend
{
    /// <summary>
    /// One relay's socket: the edge shows its secret, says hello, and from then on answers the
    /// requests <see cref="HttpRelayHub"/> forwards to it.
    /// </summary>
    private static async Task HandleAsync(
        Guid token, HttpContext ctx,
        IDbContextFactory<ApplicationDbContext> dbFactory,
        HttpRelayHub hub, ILogger<HttpRelayHub> log)
    {
        // The relay row is read untracked from a context that is disposed at once, so the whole
        // connection works from this snapshot; a later change to Enabled or to the secret does not
        // end a socket that is already open.
        Coordinator? relay;
        using (var db = await dbFactory.CreateDbContextAsync())
            relay = await db.Coordinators.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Token == token);

        // Unknown and deleted are not said apart: the socket is probed without a login.
        if (relay == null || relay.Kind != CoordinatorKind.HttpRelay)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        if (!relay.Enabled)
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Nothing further is done before the edge secret has been shown.
        var secret = ctx.Request.Headers[HttpRelayLink.SecretHeader].FirstOrDefault();
        // Both sides are decoded from hex and compared in constant time, and FixedTimeEquals gives
        // false when the lengths differ. A relay with no stored hash refuses every edge.
        if (string.IsNullOrEmpty(secret) || relay.EdgeSecretHash is not { } hash ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(hash), Convert.FromHexString(SensorDataService.HashEdgeSecret(secret))))
        {
            // The log names the relay, the address and the header, never the secret that was
            // presented.
            log.LogWarning("[HttpRelay] {Relay} from {Remote} refused: missing or wrong {Header}",
                relay.Id, ctx.Connection.RemoteIpAddress, HttpRelayLink.SecretHeader);
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }

        // The secret is checked before the upgrade, so a plain request with a wrong secret gets
        // 401 rather than 426.
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            ctx.Response.Headers.Upgrade = "websocket";
            return;
        }

        // One edge per relay; Attach below is what finally decides.
        if (hub.IsConnected(relay.Id))
        {
            log.LogWarning("[HttpRelay] {Relay} already has a connected edge; refusing {Remote}",
                relay.Id, ctx.Connection.RemoteIpAddress);
            ctx.Response.StatusCode = StatusCodes.Status409Conflict;
            return;
        }

        // The using disposes the socket on every return below, including the ones that do not
        // close it first.
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync(new WebSocketAcceptContext
        {
            KeepAliveInterval = HttpRelayLink.KeepAliveInterval,
            KeepAliveTimeout = HttpRelayLink.KeepAliveTimeout,
        });

        // A 16 KiB working buffer that the hello read and every read in the loop share; each read
        // may take up to HttpRelayLink.MaxMessageBytes.
        var scratch = new byte[16 * 1024];
        using (var hello = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted))
        {
            // The hello must arrive within DefaultHelloTimeoutSeconds; the linked source also
            // cancels if the client aborts first.
            hello.CancelAfter(TimeSpan.FromSeconds(DefaultHelloTimeoutSeconds));
            try
            {
                var first = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => HttpRelayLink.MaxMessageBytes, hello.Token);
                // A null result, a binary message, another message type or a body that does not
                // decode as Hello all close the socket with ProtocolError.
                if (first is not { Type: WebSocketMessageType.Text } ||
                    HttpRelayLink.TypeOf(first.Value.Payload.Span) != HttpRelayLink.HelloType ||
                    HttpRelayLink.Decode<HttpRelayLink.Hello>(first.Value.Payload.Span) is not { } hello_)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.ProtocolError, "http.hello expected",
                        CancellationToken.None);
                    return;
                }
                log.LogInformation("[HttpRelay] {Relay} connected: edge {Version} (link protocol {Protocol}, {Rid})",
                    relay.Id, hello_.Version, hello_.Protocol, hello_.Rid);
                // A newer edge protocol is only logged; the edge is still attached.
                if (hello_.Protocol > HttpRelayLink.Protocol)
                    log.LogWarning("[HttpRelay] {Relay}: the edge speaks a newer link protocol ({Protocol}); update this server",
                        relay.Id, hello_.Protocol);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or WebSocketMessageTooLargeException)
            {
                // A hello timeout, a socket error or an oversized hello ends the handler without a
                // close frame, before the hub ever sees the socket.
                return;
            }
        }

        // A null session means another edge attached in the time since IsConnected was checked.
        var session = hub.Attach(relay.Id, relay.TenantId, ws);
        if (session is null)
        {
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "relay already connected",
                CancellationToken.None);
            return;
        }
        await TouchAsync(dbFactory, relay.Id, log);

        try
        {
            while (ws.State == WebSocketState.Open && !ctx.RequestAborted.IsCancellationRequested)
            {
                var received = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => HttpRelayLink.MaxMessageBytes,
                    ctx.RequestAborted);
                // A null result ends the loop, just as a socket that is no longer Open does.
                if (received is null)
                    break;
                // Binary messages are read and dropped; only text reaches the session.
                if (received.Value.Type == WebSocketMessageType.Text)
                    session.Handle(received.Value.Payload.Span);
            }
            // Completes a close the edge began.
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (WebSocketMessageTooLargeException)
        {
            // An oversized message closes with MessageTooBig; finally still detaches the session.
            await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            log.LogDebug(ex, "[HttpRelay] {Relay} link closed", relay.Id);
        }
        finally
        {
            // Waiting requests fail at once instead of running out their time.
            hub.Detach(session);
            // Runs after Detach, so it follows every end of the loop, including a failed close.
            await TouchAsync(dbFactory, relay.Id, log);
            log.LogInformation("[HttpRelay] {Relay} disconnected", relay.Id);
        }
    }
}
