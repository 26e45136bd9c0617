using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>
/// TCP listener for alarm panels that report over an IP line rather than GSM dialler.
/// Two services run side by side on their well-known ports, each accepting connections
/// concurrently (up to <see cref="MaxConnections"/> per service):
/// <list type="bullet">
/// <item><b>SIA DC-09</b> on the SIA port (2000) — panel-initiated:
/// the panel opens a plain TCP connection and sends CR-terminated <c>&lt;LF&gt;ID0123...&lt;CR&gt;</c>
/// frames, answered immediately with <c>&lt;LF&gt;ID&lt;CONN&gt;&lt;LEN&gt;"ACK"&lt;CR&gt;</c>. Frames may
/// repeat on the same connection (periodic test); unknown-account frames are acknowledged but
/// count toward closing the connection.</item>
/// <item><b>Contact ID</b> on the CID port (2001) — legacy serial-line adapter format used by
/// many EU/UK retail and commercial panels with an IP adapter; events arrive one per line,
/// ACK is <c>&lt;0x06&gt;</c>, NAK is <c>&lt;0x15&gt;</c>.</item>
/// </list>
/// </summary>
// HUB multi-tenancy: this listener deliberately does NO tenant resolution of its own.
// The 12-digit account CODE in each DC-09 / CID frame IS the log-in credential — it alone
// selects the AlarmPanel across every tenant (SensorDataService account-code lookups run
// over all tenants). Every downstream write inherits the panel's own TenantId unchanged:
// SensorDataService.AddOrUpdateSensorAsync / MarkAlarmPanelSeenAsync put panel.TenantId on
// the sensor, operator name-lookups stay tenant-scoped, the alarm-event rows
// (SensorEventRecord) and EventIngestionService.StoreSiaEventAsync/StoreCidEventAsync
// likewise, and PanelAlarmLinkService resolves linked sensors by panel.TenantId. The plain
// no-account SIA null frame (timer check-in / test report) does not identify any single
// panel and therefore resolves no tenant — harmless: it writes no tenant-owned row.
public sealed class SiaTcpFrontend : BackgroundService
{
    /// <summary>
    /// This name is the key under which this service reports its state to ListenerStatus.
    /// </summary>
    public const string ListenerName = "sia-tcp";
    private enum Protocol { SiaDc09, ContactId }
    private enum Outcome { Good, Strike, Neutral }

    private const int MaxConnections = 200;
    // Nothing a panel sends comes close to this: a maximum SIA DC-09 event frame is under
    // 200 characters and a Contact ID message is 16, so anything past it is undelimited
    // abuse rather than a slow sender. Without the cap a frame without its terminator
    // grows a StringBuilder until the process runs out of memory.
    private const int MaxDc09FrameBytes = 4096;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Single-byte replies are written raw. The DC-09 answers are ASCII strings built by SiaDc09.
    /// </summary>
    private static readonly byte[] CidAck = [0x06];
    private static readonly byte[] CidNak = [0x15];

    private readonly IConfiguration _config;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SiaTcpFrontend> _logger;
    private readonly ListenerStatus _status;
    private readonly IngestRateLimiter _limiter;
    private readonly int _maxPerAddress;
    private readonly int _maxInvalidFrames;
    private long _lastCapLogTicks;

    // Concurrent connections per source address. Plain IP traffic has no identity before the
    // first frame is read, so this bound is what keeps one address from holding all 200 slots.
    private readonly Dictionary<string, int> _perAddress = new(StringComparer.Ordinal);
    private readonly Lock _perAddressLock = new();

    public SiaTcpFrontend(
        IConfiguration config,
        IServiceScopeFactory scopeFactory,
        ILogger<SiaTcpFrontend> logger,
        ListenerStatus status,
        IngestRateLimiter limiter)
    {
        _config = config;
        _scopeFactory = scopeFactory;
        _logger = logger;
        _status = status;
        _limiter = limiter;
        // Both settings are clamped to at least 1. A configured 0 or negative value would
        // otherwise refuse every connection, or close one on its first frame.
        _maxPerAddress = Math.Max(1, config.GetValue("CyrerixTcp:MaxConnectionsPerAddress", 8));
        _maxInvalidFrames = Math.Max(1, config.GetValue("CyrerixTcp:MaxInvalidFrames", 5));
    }

    // Admission per source address: it bounds what one source holds open at any moment.
    private bool TryEnter(string address)
    {
        using var scope = _perAddressLock.EnterScope();
        var held = _perAddress.GetValueOrDefault(address);
        if (held >= _maxPerAddress) return false;
        _perAddress[address] = held + 1;
        return true;
    }

    private void Leave(string address)
    {
        using var scope = _perAddressLock.EnterScope();
        if (!_perAddress.TryGetValue(address, out var held)) return;
        // The entry is removed at zero rather than kept, so the dictionary holds only addresses
        // with open connections and does not grow with every source ever seen.
        if (held <= 1) _perAddress.Remove(address);
        else _perAddress[address] = held - 1;
    }

    // The connection caps turn away work nobody launched — a flood, a misconfigured
    // panel — and a refused connection repeats on every reconnect. Reporting each refusal
    // would turn that into a logging problem of its own, so it reports once per window.
    private bool MayLogCap()
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastCapLogTicks);
        // The compare-exchange lets only one of several racing refusals win a window, so at most
        // one warning goes out per 10,000 ms (TickCount64 is in milliseconds). A zero value means
        // nothing has been logged yet. For example, refusals at 0.5 s, 3 s and 10.6 s after the
        // first logged one log only the one at 10.6 s.
        return (last == 0 || now - last >= 10_000)
            && Interlocked.CompareExchange(ref _lastCapLogTicks, now, last) == last;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Yield returns control to the host at once, so the synchronous binding below does not
        // hold up startup of the other hosted services.
        await Task.Yield();
        _status.Set(ListenerName, ListenerStatus.State.Starting);
        var siaPort = _config.GetValue("CyrerixTcp:SiaPort", 2000);
        var cidPort = _config.GetValue("CyrerixTcp:CidPort", 2001);
        var siaListener = new TcpListener(IPAddress.Any, siaPort);
        var cidListener = new TcpListener(IPAddress.Any, cidPort);

        try
        {
            siaListener.Start();
            cidListener.Start();
        }
        catch (Exception ex)
        {
            // A failed bind ends this service but not the host. The status entry carries the
            // failure instead.
            _logger.LogCritical(ex, "SiaTcpFrontend could not bind ports {SiaPort}/{CidPort}; alarm-panel TCP ingest is unavailable", siaPort, cidPort);
            _status.Set(ListenerName, ListenerStatus.State.Failed, $"ports {siaPort}/{cidPort}: {ex.Message}");
            // A listener that started before the other one failed took its connections with it;
            // unbind it explicitly rather than leaving a port open that serves nothing.
            try { siaListener.Stop(); } catch (SocketException) { }
            try { cidListener.Stop(); } catch (SocketException) { }
            return;
        }

        _status.Set(ListenerName, ListenerStatus.State.Running, $"ports {siaPort}/{cidPort}");
        _logger.LogInformation("SiaTcpFrontend: listening — SIA DC-09 on :{SiaPort}, Contact ID on :{CidPort}", siaPort, cidPort);

        var siaTask = AcceptLoopAsync(siaListener, Protocol.SiaDc09, stoppingToken);
        var cidTask = AcceptLoopAsync(cidListener, Protocol.ContactId, stoppingToken);
        // Both accept loops return only on cancellation. The listeners are stopped after both have
        // returned.
        await Task.WhenAll(siaTask, cidTask);

        siaListener.Stop();
        cidListener.Stop();
        _status.Set(ListenerName, ListenerStatus.State.Stopped);
    }

    private async Task AcceptLoopAsync(TcpListener listener, Protocol protocol, CancellationToken ct)
    {
        // Each listener has its own semaphore, so the 200-connection cap applies to SIA and CID
        // separately. The semaphore is disposed only after the loop exits, while sessions may
        // still call Release.
        using var slots = new SemaphoreSlim(MaxConnections, MaxConnections);

        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SiaTcpFrontend: accept error on {Protocol} listener", protocol);
                // Brief back-off so a persistent error (e.g. socket exhaustion) can't spin the CPU
                try { await Task.Delay(250, ct); }
                catch (OperationCanceledException) { return; }
                continue;
            }

            // The connection's two costs are bounded separately. Slots bound raw accepts; the
            // per-address count stops one source from taking the whole 200 before its first
            // frame can be seen. Both refuse the same way - closed before a byte is read, which
            // is indistinguishable from a refused connection and costs nothing to answer.
            var address = IngestSource.IpOf(client.Client.RemoteEndPoint);
            // The per-address check runs before the slot check, so an address already at its limit
            // never takes a slot, even briefly.
            if (!TryEnter(address))
            {
                if (MayLogCap()) _logger.LogWarning("SiaTcpFrontend: {Address} already has {Max} connections open — closing further ones", address, _maxPerAddress);
                client.Dispose();
                continue;
            }

            // Wait(0) never blocks, so the accept loop keeps draining the backlog while full.
            // TryEnter has already counted this address, so a refused slot must undo it with Leave
            // before closing.
            if (!slots.Wait(0))
            {
                Leave(address);
                if (MayLogCap()) _logger.LogWarning("SiaTcpFrontend: {Protocol} connection limit ({Max}) reached — closing {Remote}", protocol, MaxConnections, client.Client.RemoteEndPoint);
                client.Dispose();
                continue;
            }

            // The release runs however the session ends, fault or cancellation included. Leave and
            // Release must both happen once per admitted connection; skipping either leaks a slot
            // or a per-address count for the life of the listener.
            _ = HandleClientAsync(client, protocol, ct).ContinueWith(_ =>
            {
                Leave(address);
                slots.Release();
            }, TaskScheduler.Default);
        }
    }

    // Outcome: Good    (valid message, event stored, strike counter resets)
    //          Strike  (invalid, unknown account, or decryption key disagreement --
    //                   counts toward closing the connection)
    //          Neutral (transient server-side failure or refused timing; does NOT count)
    //
    // After _maxInvalidFrames consecutive bad frames the connection is closed. In
    // particular an unknown account code is a bad frame: a sender with an account
    // number no panel owns is probing, not legitimate.
    private bool Exhausted(Outcome outcome, ref int strikes, in Peer peer, string protocol)
    {
        // Neutral leaves the count exactly as it was. It neither resets nor advances, so bad
        // frames on either side of a Neutral still count as consecutive.
        if (outcome == Outcome.Good) strikes = 0;
        else if (outcome == Outcome.Strike && ++strikes >= _maxInvalidFrames)
        {
            _logger.LogWarning("SiaTcpFrontend: closing {Protocol} connection from {Remote} after {Count} frames in a row that were invalid, for an unknown account or refused", protocol, peer.Remote, strikes);
            return true;
        }
        return false;
    }

    // The tenant's ingest budget is spent. The panel-facing answer is a NAK, sent by the
    // caller, so the panel sends the frame again. Logged once per window per tenant.
    private void LogRateLimited(Models.AlarmPanel panel, in Peer peer)
    {
        if (_limiter.ShouldLog(panel.TenantId))
            _logger.LogWarning("SiaTcpFrontend: ingest rate limit of tenant {TenantId} reached — frame from {Remote} for panel {PanelId} not acknowledged (the panel sends it again)", panel.TenantId, peer.Remote, panel.Id);
    }

    private async Task HandleClientAsync(TcpClient client, Protocol protocol, CancellationToken ct)
    {
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        var ip = IngestSource.IpOf(client.Client.RemoteEndPoint);
        // If the local endpoint is not an IPEndPoint, port is null and the endpoint is recorded as
        // just "tcp:".
        var port = (client.Client.LocalEndPoint as IPEndPoint)?.Port;
        var peer = new Peer(remote, ip, $"tcp:{port}");
        _logger.LogDebug("SiaTcpFrontend: {Protocol} connection from {Remote}", protocol, remote);

        try
        {
            client.SendTimeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;
            await using var stream = client.GetStream();
            if (protocol == Protocol.SiaDc09)
                await HandleSiaDc09SessionAsync(stream, peer, ct);
            else
                await HandleContactIdSessionAsync(stream, peer, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug("SiaTcpFrontend: {Protocol} client {Remote} idle for {Idle}s — closed", protocol, remote, IdleTimeout.TotalSeconds);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "SiaTcpFrontend: error handling {Protocol} client {Remote}", protocol, remote);
        }
        finally
        {
            client.Dispose();
        }
    }

    private async Task HandleSiaDc09SessionAsync(NetworkStream stream, Peer peer, CancellationToken ct)
    {
        var strikes = 0;
        while (!ct.IsCancellationRequested)
        {
            var frameText = await ReadLineAsync(stream, '\r', MaxDc09FrameBytes, ct);
            if (frameText == null) break;

            var status = SiaDc09.ParseFrame(frameText, out var frame);
            // Empty frames, such as a bare terminator, get no answer and no strike.
            if (status == Dc09FrameStatus.Empty) continue;

            if (frame == null)
            {
                _logger.LogWarning("SiaTcpFrontend: invalid DC-09 frame from {Remote} ({Status}, {Length} bytes)",
                    peer.Remote, status, frameText.Length);
                await SendStringAsync(stream, SiaDc09.Nak(DateTime.UtcNow), ct);
                if (Exhausted(Outcome.Strike, ref strikes, peer, "DC-09")) return;
                continue;
            }

            _logger.LogDebug("SiaTcpFrontend: DC-09 {Token} frame {Sequence} from {Remote}", frame.Token, frame.Sequence, peer.Remote);
            var outcome = await HandleDc09FrameAsync(stream, frame, peer, ct);
            if (Exhausted(outcome, ref strikes, peer, "DC-09")) return;
        }
    }

    private async Task<Outcome> HandleDc09FrameAsync(NetworkStream stream, Dc09Frame frame, Peer peer, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        string ack;

        // The account code is read from the outside of the frame even when the message
        // itself is encrypted - it tells us which panel's key to try, and what answer the
        // panel expects back.
        var panel = frame.Account.Length > 0 ? await LookupPanelAsync(frame.Account, ct) : null;
        var haveKey = !string.IsNullOrEmpty(panel?.EncryptionKey);

        if (frame.Encrypted)
        {
            if (!haveKey)
            {
                // No key here covers both an unknown account and a known panel without a key.
                // Either way the frame cannot be opened, so it is refused with a strike.
                _logger.LogWarning("SiaTcpFrontend: encrypted DC-09 frame from {Remote}, but no panel with an encryption key has that account code — set the key on the panel's settings page", peer.Remote);
                await SendStringAsync(stream, SiaDc09.Duh(frame), ct);
                return Outcome.Strike;
            }

            var opened = SiaDc09.TryDecrypt(frame, panel!.EncryptionKey!);
            if (opened == null)
            {
                // A forged or corrupted message fails the block check and cannot be told
                // apart from one keyed by mistake; either way it carries no message and
                // DUH asks the real panel to send it again.
                _logger.LogWarning("SiaTcpFrontend: DC-09 frame from {Remote} for panel {PanelId} cannot be decrypted — the encryption key differs from the one in the panel", peer.Remote, panel.Id);
                await SendStringAsync(stream, SiaDc09.Duh(frame), ct);
                return Outcome.Strike;
            }

            if (!SiaDc09.IsTimely(opened.Timestamp, now))
            {
                _logger.LogWarning("SiaTcpFrontend: DC-09 frame from {Remote} for panel {PanelId} is stamped {Stamp:u}, outside the accepted window around {Now:u} — not acknowledged", peer.Remote, panel.Id, opened.Timestamp, now);
                await SendStringAsync(stream, SiaDc09.Nak(now), ct);
                return Outcome.Neutral;
            }

            // From here on, frame is the decrypted one. The ACK must be built with the key that
            // opened it and the current time, unlike the plain ACK below.
            frame = opened.Frame;
            ack = SiaDc09.Ack(frame, opened.Key, now);
        }
        else if (haveKey)
        {
            _logger.LogWarning("SiaTcpFrontend: unencrypted DC-09 frame from {Remote} for panel {PanelId}, which has an encryption key — refused; turn encryption on in the panel or remove the key", peer.Remote, panel!.Id);
            await SendStringAsync(stream, SiaDc09.Duh(frame), ct);
            return Outcome.Strike;
        }
        else
        {
            ack = SiaDc09.Ack(frame);
        }

        // Per tenant, and only once it is certain there is real work behind it: a forged or
        // refused frame is answered above and costs nothing. The account code names the panel,
        // so the receiving tenant is known here and the budget is spent on the right one.
        if (panel != null && !_limiter.TryAcquire(panel.TenantId))
        {
            LogRateLimited(panel, peer);
            await SendStringAsync(stream, SiaDc09.Nak(now), ct);
            return Outcome.Neutral;
        }

        switch (frame.Token)
        {
            case "NULL":
                // The SIA "null" / timer test frame may carry no account code and so does not
                // identify a single installation. Updating the panel heartbeat for every
                // active panel would make one anonymous TCP frame mark the whole deployment
                // alive, so it is only attributed when the frame's account code names a panel.
                if (panel != null)
                {
                    using var nullScope = _scopeFactory.CreateScope();
                    var sensorService = nullScope.ServiceProvider.GetRequiredService<SensorDataService>();
                    await sensorService.MarkAlarmPanelSeenAsync(panel.Id, now);
                }
                break;

            case "SIA-DCS":
                var siaEvent = SiaDc09.ToSiaEvent(frame);
                // A token that parses but whose payload cannot be turned into an event is answered
                // like an unknown token: DUH and a strike.
                if (siaEvent == null) goto case "UNKNOWN";
                if (panel == null)
                    return await UnknownAccountAsync(ack);
                using (var scope = _scopeFactory.CreateScope())
                {
                    var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
                    var source = new IngestSource("SIA/DC09", peer.Ip, peer.Endpoint, "", frame.Raw, frame.Account);
                    var stored = await ingestion.StoreSiaEventAsync(panel, siaEvent, "DC09", source);
                    // The acknowledgement goes out after the event is stored but before
                    // evaluation, so a slow evaluation does not delay the panel's answer. If
                    // storing throws, no ACK is sent, the connection closes through
                    // HandleClientAsync, and the panel sends the event again.
                    await SendStringAsync(stream, ack, ct);
                    await ingestion.EvaluatePanelEventAsync(stored);
                }
                return Outcome.Good;

            case "ADM-CID":
                var cidEvent = SiaDc09.ToContactIdEvent(frame);
                if (cidEvent == null) goto case "UNKNOWN";
                if (panel == null)
                    return await UnknownAccountAsync(ack);
                using (var scope = _scopeFactory.CreateScope())
                {
                    var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
                    var source = new IngestSource("ContactID/DC09", peer.Ip, peer.Endpoint, "", frame.Raw, frame.Account);
                    var stored = await ingestion.StoreCidEventAsync(panel, cidEvent, "DC09", source);
                    await SendStringAsync(stream, ack, ct);
                    await ingestion.EvaluatePanelEventAsync(stored);
                }
                return Outcome.Good;

            case "UNKNOWN":
            default:
                _logger.LogWarning("SiaTcpFrontend: DC-09 {Token} frame from {Remote} cannot be processed", frame.Token, peer.Remote);
                await SendStringAsync(stream, SiaDc09.Duh(frame), ct);
                return Outcome.Strike;
        }

        // Only the NULL case reaches here. Its ACK is sent whether or not a panel matched, but
        // without a panel it counts as a strike.
        await SendStringAsync(stream, ack, ct);
        return panel != null ? Outcome.Good : Outcome.Strike;

        // No panel for the account: acknowledged so the panel does not retry, but counted
        // toward closing the connection.
        async Task<Outcome> UnknownAccountAsync(string ack)
        {
            _logger.LogWarning("SiaTcpFrontend: no panel for account code from {Remote} — event discarded", peer.Remote);
            await SendStringAsync(stream, ack, ct);
            return Outcome.Strike;
        }
    }

    private async Task HandleContactIdSessionAsync(NetworkStream stream, Peer peer, CancellationToken ct)
    {
        var remote = peer.Remote;
        var strikes = 0;
        while (!ct.IsCancellationRequested)
        {
            // Contact ID lines get a smaller 1,024-byte cap than DC-09 frames.
            var line = await ReadLineAsync(stream, '\n', 1024, ct);
            if (line == null) break;
            // The reader stops at LF, so a CRLF line still ends in CR. Trimming both ends lets
            // either line ending parse.
            line = line.TrimEnd('\r', '\n');

            var parsed = ContactIdParser.Parse(line);
            if (parsed == null)
            {
                _logger.LogWarning("SiaTcpFrontend: invalid CID message from {Remote} ({Length} chars)", remote, line.Length);
                await stream.WriteAsync(CidNak, ct);
                if (Exhausted(Outcome.Strike, ref strikes, peer, "Contact ID")) return;
                continue;
            }

            // The CID account code is always looked up. The parser's accepted form governs what
            // reaches here, since nothing here checks for an empty code.
            var panel = await LookupPanelAsync(parsed.AccountCode, ct);
            if (panel == null)
            {
                _logger.LogWarning("SiaTcpFrontend: no panel for CID account from {Remote} — event discarded", remote);
                await stream.WriteAsync(CidAck, ct);
                if (Exhausted(Outcome.Strike, ref strikes, peer, "Contact ID")) return;
                continue;
            }

            // A panel installed with an encryption key sends SIA DC-09, never this
            // format. An attacker who knows the account code cannot earn trust by
            // guessing framing alone when real panels use encrypted SIA.
            if (!string.IsNullOrEmpty(panel.EncryptionKey))
            {
                _logger.LogWarning("SiaTcpFrontend: plain Contact ID message from {Remote} for panel {PanelId}, which has an encryption key — refused; let the panel report over encrypted SIA DC-09 or remove the key", remote, panel.Id);
                await stream.WriteAsync(CidNak, ct);
                if (Exhausted(Outcome.Strike, ref strikes, peer, "Contact ID")) return;
                continue;
            }

            if (!_limiter.TryAcquire(panel.TenantId))
            {
                LogRateLimited(panel, peer);
                await stream.WriteAsync(CidNak, ct);
                // A rate-limited frame is Neutral in effect: NAK, no strike, and the loop waits
                // for the retry.
                continue;
            }

            using var scope = _scopeFactory.CreateScope();
            var ingestion = scope.ServiceProvider.GetRequiredService<EventIngestionService>();
            var source = new IngestSource("ContactID/TCP", peer.Ip, peer.Endpoint, "", line, parsed.AccountCode);

            var stored = await ingestion.StoreCidEventAsync(panel, parsed, "TCP", source);
            // As on the DC-09 path, ACK follows a successful store and precedes evaluation.
            await stream.WriteAsync(CidAck, ct);
            // Only a stored event resets the count. Rate-limited frames above leave it unchanged,
            // so a panel held back by its tenant's budget is never disconnected for it.
            strikes = 0;
            await ingestion.EvaluatePanelEventAsync(stored);
        }
    }

    private async Task<Models.AlarmPanel?> LookupPanelAsync(string accountCode, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var sensorService = scope.ServiceProvider.GetRequiredService<SensorDataService>();
        return await sensorService.GetAlarmPanelByAccountCodeAsync(accountCode);
    }

    // Reads one terminator-delimited frame a byte at a time. Byte-at-a-time is the obvious
    // cost, but frames are short and the protocol timers are in seconds. What it buys is that
    // a second frame queued behind the last one is left on the stream: SIA allows a panel to
    // send a periodic test with its first event still being processed.
    //
    // Both ceilings have to be in the loop, not around it: a frame that never arrives keeps
    // ReadAsync blocked indefinitely, so a check placed after it would never be reached.
    private static async Task<string?> ReadLineAsync(NetworkStream stream, char terminator, int maxBytes, CancellationToken ct)
    {
        var buf = new byte[1];
        var sb = new StringBuilder();

        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A new timeout source is made on every call, so the 60 s limit is per frame, not per
        // connection. A panel that sends a test every 30 s stays connected indefinitely. When it
        // fires, the OperationCanceledException does not come from the host token, and
        // HandleClientAsync logs it as idle.
        idle.CancelAfter(IdleTimeout);

        int n;
        char c;
        do
        {
            // A reset or aborted connection surfaces as IOException and is treated the same as a
            // clean close.
            try { n = await stream.ReadAsync(buf.AsMemory(0, 1), idle.Token); }
            catch (IOException) { return null; }
            if (n == 0) return null; // connection closed
            // Each byte maps directly to the char of the same code, 0–255, so no byte sequence can
            // fail to decode here.
            c = (char)buf[0];
            sb.Append(c);
        }
        while (c != terminator && sb.Length < maxBytes);

        return sb.ToString();
    }

    private static async Task SendStringAsync(NetworkStream stream, string s, CancellationToken ct)
    {
        var bytes = Encoding.ASCII.GetBytes(s);
        await stream.WriteAsync(bytes, ct);
    }

    // Where a connection came from, as recorded with each stored event.
    private readonly record struct Peer(string Remote, string Ip, string Endpoint);
}
