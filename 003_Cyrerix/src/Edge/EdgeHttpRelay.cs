using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Services;
using Cyrerix.Services.Devices;

namespace Cyrerix.Edge;

public sealed class HttpRelayConfig
{
    /// <summary>The token identifying this relay.</summary>
    public Guid Token { get; set; }

    /// <summary>The hosts relayed requests may be sent to; when empty, any host the address policy accepts.</summary>
    public string[] AllowedHosts { get; set; }

    /// <summary>Shared secret presented to the server when the relay connects.</summary>
    public string Secret { get; set; } = "";
}

/// <summary>
/// One configured HTTP relay. The edge opens a websocket to the server,
/// receives requests for devices on its local network, makes those calls and
/// answers on the same websocket. Nothing inbound to the edge host is ever
/// opened.
///
/// Each relay connects and reconnects independently.
/// </summary>
public sealed class EdgeHttpRelay : BackgroundService
{
    /// <summary>Calls in flight at once. A misbehaving server must not be able to turn this edge into a worker for its traffic.</summary>
    public const int MaxConcurrent = 8;

    /// <summary>The most that may wait for one of those slots.</summary>
    public const int MaxWaiting = 64;

    private readonly string _cyrerixUrl;
    private readonly HttpRelayConfig _config;
    private readonly EdgeState? _state;
    private readonly ILogger<EdgeHttpRelay> _log;
    private readonly int _maxBackoffSeconds;
    private readonly EdgeHttpPolicy _policy;
    private readonly RelayConnector _connect;
    private readonly HttpClient _http;
    /// <summary>
    /// Both counts equal MaxConcurrent, so at most eight calls are inside RunAsync's HTTP section
    /// at any moment.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(MaxConcurrent, MaxConcurrent);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// This counts requests admitted but not finished, waiting ones included, and it is only
    /// changed by interlocked operations.
    /// </summary>
    private int _admitted;

    public EdgeHttpRelay(string cyrerixUrl, HttpRelayConfig config, EdgeState? state,
                         ILogger<EdgeHttpRelay> log, int maxBackoffSeconds = 60)
        : this(cyrerixUrl, config, state, log, maxBackoffSeconds, new(config.AllowedHosts), null)
    {
    }

    /// <param name="policy">Decides what the edge may be asked to reach, and says whether a URL and its addresses qualify.</param>
    /// <param name="connector">How this relay reaches its server; production opens a websocket, tests hand one they can reach from memory.</param>
    internal EdgeHttpRelay(string cyrerixUrl, HttpRelayConfig config, EdgeState? state,
                           ILogger<EdgeHttpRelay> log, int maxBackoffSeconds,
                           EdgeHttpPolicy policy, RelayConnector? connector)
    {
        _cyrerixUrl = cyrerixUrl;
        _config = config;
        _state = state;
        _log = log;
        _maxBackoffSeconds = maxBackoffSeconds;
        _policy = policy;
        _connect = connector ?? ConnectAsync;
        // All relay calls share this single client; it is disposed only in Dispose.
        _http = new(new SocketsHttpHandler
        {
            // No redirect is followed: a redirect is a request for the edge to
            // go somewhere else than the URL that was checked.
            AllowAutoRedirect = false,
            // Each request stands on its own: a cookie from one call must not
            // be sent on the next.
            UseCookies = false,
            // The edge reaches the local network as itself: a proxy set for
            // this process is not what this service is configured to use.
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            // The addresses were checked, and are dialled: the socket goes to
            // one of them, so the name resolves once.
            ConnectCallback = OutboundUrlPolicy.PinnedConnectAsync
        })
        {
            // This is a backstop above the per-request timeout, which is applied through a linked
            // token in RunAsync.
            Timeout = TimeSpan.FromSeconds(40)
        };
    }

    /// <summary>
    /// This is the first eight characters of the token's default "D" format, used only to tag log
    /// lines.
    /// </summary>
    private string Short => _config.Token.ToString()[..8];

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _state?.Register(_config.Token);

        if (string.IsNullOrEmpty(_config.Secret))
        {
            _log.LogWarning("[{Relay}] No secret configured (CyrerixEdge:HttpRelays[].Secret): the server will refuse the relay.", Short);
        }

        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            // The socket is disposed however this attempt ends, also when a
            // connect succeeds while the cancellation fires.
            WebSocket? ws = null;
            try
            {
                // A successful connect resets the backoff, so the next outage starts again at a 2
                // s delay.
                ws = await _connect(new(WsUrl()), _config.Secret, ct);
                attempt = 0;
                _state?.SetConnected(_config.Token, true);
                _log.LogInformation("[{Relay}] HTTP relay connected to {Host}", Short, new Uri(_cyrerixUrl).Host);

                // A token for this connection alone: ending the connection
                // cancels its calls without stopping the service.
                using var link = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try
                {
                    await SendAsync(ws, new HttpRelayLink.Hello(
                        AppInfo.Version, 1, RuntimeInformation.RuntimeIdentifier, "http.hello"), link.Token);
                    await ReceiveAsync(ws, link.Token);
                }
                finally
                {
                    // The receive loop stops at close; the calls still running
                    // for it answer into a closed socket unless their
                    // cancellation reaches them.
                    await link.CancelAsync();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only service shutdown ends the loop; a cancellation caused by anything else
                // falls through to reconnecting.
                break;
            }
            // The server sent more than the link's limit: the connection is
            // unusable.
            catch (WebSocketMessageTooLargeException ex)
            {
                _log.LogWarning("[{Relay}] The server sent a message over {Limit} bytes; reconnecting", Short, ex.Limit);
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or InvalidOperationException or IOException)
            {
                // The link goes away on every dropped network and on every
                // server restart: a steady stream of these is this service's
                // normal life, so the details stay at debug.
                _log.LogDebug(ex, "[{Relay}] HTTP relay link error", Short);
            }
            finally
            {
                ws?.Dispose();
                _state?.SetConnected(_config.Token, false);
            }

            attempt++;
            // The delay doubles from 2 s and is capped at 64 s by the exponent and at
            // _maxBackoffSeconds: attempt 1 waits 2 s, attempt 6 and later 60 s with the default.
            var delay = Math.Min(_maxBackoffSeconds, Math.Pow(2, Math.Min(attempt, 6)));

            // The first attempts of an outage are logged, then every tenth,
            // so a long outage does not flood the log.
            if (attempt <= 5 || attempt % 10 == 0)
            {
                _log.LogInformation("[{Relay}] Reconnecting the HTTP relay in {Delay:0} s (attempt {Attempt})", Short, delay, attempt);
            }
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static async Task<WebSocket> ConnectAsync(Uri uri, string secret, CancellationToken ct)
    {
        // If configuring or connecting throws, the socket is disposed here; on success it becomes
        // the caller's.
        var ws = new ClientWebSocket();

        try
        {
            ws.Options.SetRequestHeader("X-Edge-Secret", secret);
            ws.Options.KeepAliveInterval = HttpRelayLink.KeepAliveInterval;
            ws.Options.KeepAliveTimeout = HttpRelayLink.KeepAliveTimeout;
            await ws.ConnectAsync(uri, ct);
            // The connection is the caller's to keep and to dispose.
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    private string WsUrl() => EdgeServerUrl.WebSocket(_cyrerixUrl, $"edge/relay/{_config.Token}", true).AbsoluteUri;

    /// <summary>Read requests until the connection goes: each one is answered on its own task, so a slow call does not stall the next.</summary>
    private async Task ReceiveAsync(WebSocket ws, CancellationToken ct)
    {
        // The scratch buffer is reused for every message on this connection.
        var scratch = new byte[16 * 1024];

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // A request carries a URL, headers and a body: messages are
            // capped at 128 KiB.
            var message = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => 128 * 1024, ct);
            // A null result means the connection closed, so the loop ends and a reconnect follows.
            if (message is not { } received)
            {
                break;
            }

            if (received.Type != WebSocketMessageType.Text)
            {
                continue;
            }

            var payload = received.Payload;

            // Only requests are acted on; any other message type is ignored.
            if (HttpRelayLink.TypeOf(payload.Span) != "http.req")
            {
                continue;
            }

            var request = HttpRelayLink.Decode<HttpRelayLink.Request>(payload.Span);
            // An Id of Guid.Empty is dropped, since it cannot carry an answer back to a waiting
            // caller.
            if (request is null || request.Id == Guid.Empty)
            {
                continue;
            }

            // The request is not awaited, so this loop keeps reading; its calls end through ct
            // when the connection's link is cancelled.
            _ = Task.Run(() => RespondAsync(ws, request, ct), ct);
        }
    }

    private async Task RespondAsync(WebSocket ws, HttpRelayLink.Request req, CancellationToken ct)
    {
        OutputHttpResponse result;
        try
        {
            result = await ExecuteRequestAsync(req, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // When the connection is gone, nobody is left to send an answer to, so none is sent.
            return;
        }
        catch (Exception ex)
        {
            // The caller is still waiting on a definitive answer, so one
            // always goes back.
            _log.LogError(ex, "[{Relay}] HTTP request {Id} failed unexpectedly", Short, req.Id);
            // Any failure other than a connection-ending cancellation still produces a Failed
            // answer.
            result = OutputHttpResponse.Failed("The edge could not make the call.");
        }

        try
        {
            await SendAsync(ws, HttpRelayLink.ToMessage(req.Id, result), ct);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            // A failed send is only logged: the server side of the connection is already gone.
            _log.LogDebug("[{Relay}] Answer to {Id} not delivered: link closed", Short, req.Id);
        }
    }

    /// <summary>Run one relayed HTTP request. The URL is checked at request time, not at connect time: DNS can have changed since the relay was saved.</summary>
    internal async Task<OutputHttpResponse> ExecuteRequestAsync(HttpRelayLink.Request req, CancellationToken ct)
    {
        // A request past its expiry is work nobody waits for any more:
        // running it now would only hold a slot.
        var hasExpiry = HttpRelayLink.TryGetExpiry(req, out var expires);
        // An expiry is compared in UTC, so a wrong clock on the edge host makes every request look
        // expired or fresh.
        if (hasExpiry && expires < DateTime.UtcNow)
        {
            return OutputHttpResponse.Failed("The request expired before it reached the edge (is the clock of this edge right?).");
        }

        // Every relay over this edge shares one process; these bounds are
        // what stops one server — hostile or merely broken — from using it
        // to do work, or to wait on locks, for anything else. Checked before
        // the slot wait and the policy lookup, so a full edge refuses instead
        // of queueing every new request forever.
        if (!TryAdmit())
        {
            // The limit is MaxConcurrent + MaxWaiting = 72 requests across all callers of this
            // relay instance.
            return OutputHttpResponse.Failed("The edge is busy with other requests.");
        }

        try
        {
            return await RunAsync(req, hasExpiry ? expires : null, ct);
        }
        finally
        {
            // The seat is released whatever RunAsync returns or throws, so the count cannot leak.
            Interlocked.Decrement(ref _admitted);
        }
    }

    /// <summary>One counted seat: at most <see cref="MaxConcurrent"/> plus <see cref="MaxWaiting"/> calls are admitted at once.</summary>
    private bool TryAdmit()
    {
        while (true)
        {
            var seen = Volatile.Read(ref _admitted);
            if (seen >= MaxConcurrent + MaxWaiting)
            {
                return false;
            }

            // If another thread changed the count in between, the exchange fails and the loop
            // reads the count again, so the limit holds without a lock.
            if (Interlocked.CompareExchange(ref _admitted, seen + 1, seen) == seen)
            {
                return true;
            }
        }
    }

    private async Task<OutputHttpResponse> RunAsync(HttpRelayLink.Request req, DateTime? expires, CancellationToken ct)
    {
        var method = OutboundUrlPolicy.Method(req.Method);
        if (method is null)
        {
            return OutputHttpResponse.Failed($"{req.Method} is not allowed (GET, POST and PUT only).");
        }

        // The edge stops the obvious abuse itself rather than carrying
        // whatever it is sent onto the local network.
        var reject = OutputHttpTemplate.ValidateHeaders(req.Headers).FirstOrDefault();
        if (reject is not null)
        {
            return OutputHttpResponse.Failed($"The edge refused the request: {reject}");
        }

        var check = await _policy.CheckAsync(req.Url, ct);
        if (check.Uri is null)
        {
            return OutputHttpResponse.Failed($"The edge does not call that address: {check.Error}. A relay reaches the local network only.");
        }

        var host = check.Uri.Host;
        var timeoutSeconds = HttpRelayLink.ClampTimeout(req.TimeoutSeconds);

        // The seats are shared across every relay through this edge: the wait
        // for one is bounded by the request's expiry, or else its timeout.
        var wait = expires is { } deadline ? deadline - DateTime.UtcNow : TimeSpan.FromSeconds(timeoutSeconds);
        // A deadline already passed gives a zero wait, which takes a slot only if one is free
        // right now.
        var acquired = await _slots.WaitAsync(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, ct);
        if (!acquired)
        {
            return OutputHttpResponse.Failed("The edge is busy with other requests.");
        }
        try
        {
            // RequestUri stays the name the edge was given (an HTTPS host has to
            // be validated against the name, not the address underneath); what
            // is dialled is the checked addresses set here.
            using var message = new HttpRequestMessage(method, check.Uri);
            // The connect callback reads these addresses, so the socket goes only to what
            // CheckAsync judged.
            message.Options.Set(OutboundUrlPolicy.PinnedAddresses, check.Addresses);

            if (req.Headers is not null)
            {
                foreach (var (name, value) in req.Headers)
                {
                    // Headers that would not be valid on the request are added unchecked; anything
                    // the content later needs is set separately below.
                    message.Headers.TryAddWithoutValidation(name, value);
                }
            }

            // A GET never carries a body, even when one is sent with the request.
            if (req.Body is { } body && method != HttpMethod.Get)
            {
                message.Content = new StringContent(body, Encoding.UTF8);
                // Without a valid content type the body is sent as JSON.
                message.Content.Headers.ContentType = MediaTypeHeaderValue.TryParse(req.ContentType ?? "application/json", out var type)
                    ? type
                    : new MediaTypeHeaderValue("application/json");
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout starts after the slot is acquired, so time spent waiting does not use up
            // the call's own budget.
            timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            try
            {
                // ResponseHeadersRead lets ReadBodyAsync stop at its cap without buffering the
                // whole body.
                using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                var status = (int)response.StatusCode;
                var text = await ReadBodyAsync(response.Content, timeout.Token);
                _log.LogDebug("[{Relay}] {Method} {Host} answered {Status}", Short, method, host, status);
                return new OutputHttpResponse(status, text, null);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return OutputHttpResponse.Failed($"{host} did not answer in time.");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                _log.LogDebug(ex, "[{Relay}] Request to {Host} failed", Short, host);
                return OutputHttpResponse.Failed($"Could not reach {host}: {Cause(ex)}");
            }
        }
        finally
        {
            // The slot is released only on the path that acquired it; a failed wait returned
            // before this try.
            _slots.Release();
        }
    }

    /// <summary>Read the response body, capped: a device can answer with anything it likes. Bytes, not characters, so the cap is what it says.</summary>
    private static async Task<string> ReadBodyAsync(HttpContent content, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        var buffer = new byte[16 * 1024];
        var read = 0;

        // At most 16 KiB is read; the rest of the stream is left unread and discarded when the
        // response is disposed.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
            {
                break;
            }

            read += n;
        }

        // A cut in the middle of a multibyte character decodes as a replacement character rather
        // than throwing.
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    /// <summary>
    /// Only the first line of the innermost message is kept, for example just the socket error
    /// text.
    /// </summary>
    private static string Cause(Exception ex) =>
        (ex.InnerException?.Message ?? ex.Message).Split('\n')[0].Trim();

    /// <summary>
    /// Send one message to the server. Writes are serialised: a second text
    /// message racing an in-flight send on the same websocket is invalid,
    /// and several requests are answered concurrently.
    /// </summary>
    private async Task SendAsync<T>(WebSocket ws, T message, CancellationToken ct)
    {
        // A closed socket is skipped silently, so an answer after disconnect is simply dropped.
        if (ws.State != WebSocketState.Open)
        {
            return;
        }

        var bytes = HttpRelayLink.Encode(message);

        // The lock is taken after encoding, so the time under the lock is only the send itself.
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public override void Dispose()
    {
        _http.Dispose();
        _slots.Dispose();
        _sendLock.Dispose();
        base.Dispose();
    }
}
