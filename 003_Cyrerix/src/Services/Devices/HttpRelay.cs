using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cyrerix.Models;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Devices;

public sealed class HttpRelaySession
{
    public int RelayId { get; }
    public int TenantId { get; }
    private readonly System.Net.WebSockets.WebSocket _socket;
    private readonly TimeSpan _grace;
    private readonly ILogger _log;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<OutputHttpResponse>> _pending = new();
    private volatile bool _ended;

    /// <summary>Number of requests still waiting for an answer.</summary>
    public int Pending => _pending.Count;

    public HttpRelaySession(int relayId, int tenantId, System.Net.WebSockets.WebSocket socket, TimeSpan grace, ILogger log)
    {
        RelayId = relayId;
        TenantId = tenantId;
        _socket = socket;
        _grace = grace;
        _log = log;
    }

    /// <summary>
    /// Complete a pending request when the relay returns its answer.
    /// Unknown identifiers are ignored because a request might already be
    /// finished, cancelled or timed out.
    /// </summary>
    public bool Handle(ReadOnlySpan<byte> json)
    {
        // Any other frame type is left for the caller to handle.
        if (HttpRelayLink.TypeOf(json) != HttpRelayLink.ResponseType)
        {
            return false;
        }
        var message = HttpRelayLink.Decode<HttpRelayLink.Response>(json);
        if (message is null || message.Id == Guid.Empty)
        {
            return false;
        }
        // TryRemove makes completion single-shot: a duplicate response, or one racing with Fail or
        // a timeout, finds no entry and does nothing.
        if (_pending.TryRemove(message.Id, out var waiter))
        {
            waiter.TrySetResult(HttpRelayLink.ToResponse(message));
        }
        // True means the frame was a readable response, even when no request was waiting for it.
        return true;
    }

    /// <summary>
    /// Queue one request frame and wait until its matching response arrives.
    /// The frame is never larger than the relay protocol allows, a failure to
    /// send ends only this request and a dead socket ends the session.
    /// </summary>
    public async Task<OutputHttpResponse> SendAsync(OutputHttpRequest request, CancellationToken ct)
    {
        var id = Guid.NewGuid();
        var waiter = new TaskCompletionSource<OutputHttpResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the ended check, so a Fail that runs concurrently either finds this
        // waiter or has already set _ended; without this order a request could slip in after Fail
        // and wait out its full timeout.
        _pending[id] = waiter;
        try
        {
            if (_ended)
            {
                return OutputHttpResponse.Failed("The relay is not connected.");
            }
            // The wait is the clamped timeout plus grace; with a requested timeout of 60 and a
            // grace of 5 seconds the caller waits at most 35 seconds.
            var wait = TimeSpan.FromSeconds(HttpRelayLink.ClampTimeout(request.TimeoutSeconds)) + _grace;
            // The deadline sent to the relay uses the same wait, so the relay drops the request at
            // about the moment this side stops listening.
            var bytes = HttpRelayLink.Encode(HttpRelayLink.ToMessage(id, request, DateTime.UtcNow + wait));
            // Checked before taking the send lock, so an oversized frame fails only this request
            // and never reaches the socket.
            if (bytes.Length > HttpRelayLink.MaxMessageBytes)
            {
                return OutputHttpResponse.Failed("The request is too large to send through the relay.");
            }
            // A WebSocket allows one send at a time; the lock serialises request frames and the
            // close frame across concurrent callers.
            await _sendLock.WaitAsync(ct);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
            }
            finally
            {
                _sendLock.Release();
            }
            // A cancelled token surfaces as OperationCanceledException, which is not caught here
            // and reaches the caller.
            return await waiter.Task.WaitAsync(wait, ct);
        }
        catch (TimeoutException)
        {
            return OutputHttpResponse.Failed("The relay did not answer in time.");
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            _log.LogDebug(ex, "HTTP relay {RelayId}: sending a request failed", RelayId);
            return OutputHttpResponse.Failed("The relay is not connected.");
        }
        finally
        {
            // Always removes the entry, whether the answer came, the wait timed out or the send
            // threw, so a late response for this id is ignored by Handle.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// End every waiting request, for example when the socket closes. The call
    /// is safe to repeat. Finishing a request that already ended does nothing.
    /// </summary>
    public void Fail(string reason = "The relay disconnected.")
    {
        // Set before draining so a SendAsync that registers after this loop sees the flag and
        // fails at once.
        _ended = true;
        foreach (var (id, waiter) in _pending)
        {
            // Only the caller that wins the removal completes the waiter, so Fail may race with
            // Handle or a second Fail.
            if (_pending.TryRemove(id, out _))
            {
                waiter.TrySetResult(OutputHttpResponse.Failed(reason));
            }
        }
    }

    /// <summary>
    /// Close the relay socket gracefully before the hub removes the session.
    /// Waiting requests are ended as well, so callers do not hang on a close.
    /// </summary>
    public async Task DisconnectAsync(string reason)
    {
        Fail(reason);
        // A close handshake is only valid while the socket is open or the peer has begun closing;
        // in any other state only the waiters are failed.
        if (_socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived))
        {
            return;
        }
        // Bounds both the wait for the send lock and the close itself by the grace period, so a
        // stuck send cannot hold a disconnect forever.
        using var cts = new CancellationTokenSource(_grace);
        try
        {
            await _sendLock.WaitAsync(cts.Token);
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.ProtocolError, reason, cts.Token);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            _log.LogDebug(ex, "HTTP relay {RelayId}: closing the socket failed", RelayId);
        }
    }
}

/// <summary>The relay connections of this process, one per connected edge relay.</summary>
public sealed class HttpRelayHub : IHttpRelay
{
    private readonly ConcurrentDictionary<int, HttpRelaySession> _sessions = new();
    private ILogger<HttpRelayHub> _log;

    public HttpRelayHub(ILogger<HttpRelayHub> log)
    {
        _log = log;
        Grace = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Extra time beyond a forwarded request's own timeout for the relay to answer.
    /// It covers a response in flight after the request itself gave up.
    /// </summary>
    public TimeSpan Grace { get; set; }

    /// <summary>Whether the relay currently has a live socket.</summary>
    public bool IsConnected(int relayId) => _sessions.ContainsKey(relayId);

    /// <summary>Every relay id the process currently has a live socket for.</summary>
    public IReadOnlyCollection<int> ConnectedIds => _sessions.Keys.ToList();

    /// <summary>
    /// Record a new connection, or refuse one when the relay already has a
    /// live socket. A repeated id could come from user error or an attempt
    /// to take over a relay, so the caller must close the newcomer.
    /// </summary>
    public HttpRelaySession? Attach(int relayId, int tenantId, System.Net.WebSockets.WebSocket socket)
    {
        // Built before TryAdd; when the id is already taken this session is discarded and the
        // existing one is left untouched.
        var session = new HttpRelaySession(relayId, tenantId, socket, Grace, _log);
        return _sessions.TryAdd(relayId, session) ? session : null;
    }

    /// <summary>
    /// Remove a connection whose socket closed, failing its waiting requests.
    /// The session is removed only when it is the one that detached, so a
    /// replacement that attached in the meantime is left alone.
    /// </summary>
    public void Detach(HttpRelaySession session)
    {
        // The key and value pair overload removes only when the stored session is this exact
        // instance.
        _sessions.TryRemove(new KeyValuePair<int, HttpRelaySession>(session.RelayId, session));
        // Called even when the session was not removed, so its own waiters never hang.
        session.Fail();
    }

    /// <summary>Drop a relay's connection, for example when it is deleted.</summary>
    public async Task DisconnectAsync(int relayId, string reason)
    {
        if (!_sessions.TryGetValue(relayId, out var session))
        {
            return;
        }
        // Removes only the session just read, so one attached after the lookup survives.
        _sessions.TryRemove(new KeyValuePair<int, HttpRelaySession>(relayId, session));
        await session.DisconnectAsync(reason);
    }

    /// <summary>
    /// Forward one request through a relay of the given tenant. A relay that is
    /// not connected, or one that belongs to another tenant, is reported as missing.
    /// </summary>
    public async Task<OutputHttpResponse> SendAsync(int relayId, int tenantId, OutputHttpRequest request, CancellationToken ct)
    {
        if (!_sessions.TryGetValue(relayId, out var session))
        {
            return OutputHttpResponse.Failed("The relay is not connected.");
        }
        // A relay of another tenant gets the same kind of failure as a missing one, but its
        // message differs from the disconnected case.
        if (session.TenantId != tenantId)
        {
            return OutputHttpResponse.Failed("The relay was not found.");
        }
        return await session.SendAsync(request, ct);
    }
}

/// <summary>Message mapping for the relay link to an edge relay.</summary>
public static class HttpRelayLink
{
    /// <summary>Protocol version, agreed in the hello message.</summary>
    public const int Protocol = 1;

    /// <summary>
    /// The relay's secret, sent in the upgrade request rather than in a message,
    /// so it is never written to a log of messages.
    /// </summary>
    public const string SecretHeader = "X-Edge-Secret";

    /// <summary>Largest message either side should send.</summary>
    public const int MaxMessageBytes = 131072;

    public const string HelloType = "http.hello";
    public const string RequestType = "http.req";
    public const string ResponseType = "http.res";

    /// <summary>Interval for liveness frames so a silently dead link is noticed.</summary>
    public static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(20);

    /// <summary>How long a socket may stay silent, counting keep-alive frames, before it is dropped.</summary>
    public static readonly TimeSpan KeepAliveTimeout = TimeSpan.FromSeconds(40);

    /// <summary>
    /// The relay runs on another system, so a message this side does not know
    /// must not stop one it does, and a field missing on either side must not
    /// stop a message from being read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public sealed record Hello(string Version, int Protocol, string Rid, string Type = "http.hello");

    public sealed record Request(Guid Id, string Method, string Url, Dictionary<string, string>? Headers, string? Body, string? ContentType, int TimeoutSeconds, string ExpiresAt, string Type = "http.req");

    public sealed record Response(Guid Id, int? Status, string? Body, string? Error, string Type = "http.res");

    public static byte[] Encode<T>(T message) =>
        JsonSerializer.SerializeToUtf8Bytes(message, Json);

    /// <summary>
    /// Read one received frame. A frame that cannot be read yields null, so the
    /// caller can skip it instead of taking the link down over one bad frame.
    /// </summary>
    public static T? Decode<T>(ReadOnlySpan<byte> json) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The type of a received frame, or "" when it cannot be decoded.</summary>
    public static string TypeOf(ReadOnlySpan<byte> json)
    {
        try
        {
            var reader = new Utf8JsonReader(json);
            // ParseValue reads exactly one JSON value; trailing content or malformed input throws
            // JsonException and yields "".
            using var document = JsonDocument.ParseValue(ref reader);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("type", out var type) &&
                   type.ValueKind == JsonValueKind.String
                ? type.GetString() ?? ""
                : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// The forwarded request. Its deadline is UTC because the two systems may sit
    /// in different time zones, and "o" formatting keeps the round trip exact.
    /// The headers are copied so a later change to the request cannot reach in.
    /// </summary>
    public static Request ToMessage(Guid id, OutputHttpRequest request, DateTime expiresAtUtc) =>
        new(
            Id: id,
            Method: request.Method,
            Url: request.Url,
            Headers: request.Headers is { Count: > 0 } headers ? new Dictionary<string, string>(headers) : null,
            Body: request.Body,
            ContentType: request.ContentType,
            TimeoutSeconds: ClampTimeout(request.TimeoutSeconds),
            ExpiresAt: expiresAtUtc.ToString("o", CultureInfo.InvariantCulture),
            Type: RequestType);

    /// <summary>
    /// The request as the relay reads it. The timeout is clamped on receipt as
    /// well as on encoding, so a frame from another system cannot exceed the limit.
    /// </summary>
    public static OutputHttpRequest ToRequest(Request m) => new(
        m.Method,
        m.Url,
        m.Body,
        m.ContentType,
        m.Headers,
        ClampTimeout(m.TimeoutSeconds));

    public static Response ToMessage(Guid id, OutputHttpResponse response) =>
        new(id, response.Status, response.Body, response.Error, ResponseType);

    public static OutputHttpResponse ToResponse(Response m) =>
        string.IsNullOrEmpty(m.Error)
            ? m.Status is { } status
                ? new OutputHttpResponse(status, m.Body, null)
                : OutputHttpResponse.Failed("The relay answered without a status.")
            : OutputHttpResponse.Failed(m.Error);

    /// <summary>
    /// When the request stops being useful, in UTC. A frame whose value cannot
    /// be read is reported as not usable rather than guessed at.
    /// </summary>
    public static bool TryGetExpiry(Request m, out DateTime expiresUtc)
    {
        var read = DateTime.TryParse(
            m.ExpiresAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var parsed);
        // RoundtripKind keeps the offset or UTC marker from "o" formatting, and ToUniversalTime
        // brings any offset back to UTC for the comparison.
        expiresUtc = read ? parsed.ToUniversalTime() : default;
        return read;
    }

    /// <summary>Whether a forwarded request is past its deadline and must not be executed.</summary>
    public static bool IsExpired(Request m, DateTime nowUtc) =>
        TryGetExpiry(m, out var expires) && expires < nowUtc;

    /// <summary>
    /// Every timeout ends between 1 and 30 seconds, so 0 or a negative value becomes 1 and 120
    /// becomes 30.
    /// </summary>
    public static int ClampTimeout(int seconds) => Math.Clamp(seconds, 1, 30);
}
