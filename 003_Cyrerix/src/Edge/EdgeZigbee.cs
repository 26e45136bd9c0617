using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using EmberZNet;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Services.Zigbee;

namespace Cyrerix.Edge;

/// One outbound Zigbee coordinator assigned to this edge: the radio plugged into this machine's own
/// USB, driven from here and reached by the server over the edge's one link
/// (<c>wss://…/edge/gateway/{Token}</c>), answering to <see cref="Token"/> there.
public sealed class ZigbeeCoordinatorConfig
{
    /// Identifies the coordinator to the server; create one per dongle on Gateways → Add → Zigbee
    /// (that card's YAML) and copy it here.
    public Guid Token { get; set; }

    /// The edge's shared secret, sent as <c>X-Edge-Secret</c> (<c>Configuration.EdgeSecret</c> there):
    /// the whole edge channel is denied without it, so a box not handed the secret never connects.
    public string Secret { get; set; } = "";

    /// This machine's own dongle: a stable <c>/dev/serial/by-id/…</c> (or a COM port on Windows).
    public string SerialPort { get; set; } = "";
}

/// Runs ONE Zigbee coordinator on this machine: opens its local dongle, dials the server
/// (<c>/edge/gateway/{Token}</c>), says hello with its inventory, re-sends every interviewed device
/// this machine has paired, and from then on runs whatever the server sends down. Configure one
/// entry per coordinator (<c>CyrerixEdge:ZigbeeGateways[]</c>).
///
/// <paramref name="radios"/> is where the coordinator comes from. The radio is opened once and kept
/// across reconnects of the link.
public sealed class EdgeZigbeeCoordinator(
    string cyrerixUrl,
    ZigbeeCoordinatorConfig config,
    IZigbeeCoordinatorFactory radios,
    EdgeState state,
    ILogger<EdgeZigbeeCoordinator> log,
    int maxBackoffSeconds = 60) : BackgroundService
{
    /// The token's first eight characters, to tell coordinators apart in the log.
    private string Short => config.Token.ToString()[..8];

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Registered before the radio starts, so the coordinator shows as disconnected even while
        // the dongle is still missing.
        state?.Register(config.Token);
        if (string.IsNullOrEmpty(config.Secret))
        {
            log.LogWarning("[{Coordinator}] No secret configured (CyrerixEdge:ZigbeeGateways[].Secret): the server will refuse the coordinator.", Short);
        }

        // Blocks until the dongle opens or shutdown is requested; the link is never dialled
        // without a running radio, since every command needs one.
        await StartRadioAsync(ct);
        if (_radio is null)
        {
            // Reached only when cancellation stopped the radio start, so there is nothing to
            // dispose.
            return;
        }

        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            try
            {
                ws.Options.SetRequestHeader("X-Edge-Secret", config.Secret);
                await ws.ConnectAsync(new Uri(WsUrl()), ct);
                // Published only after the handshake, so Forward and SendAsync never write to a
                // socket that is still connecting.
                _socket = ws;
                // A successful connect resets the backoff, so the next drop waits 2 s again rather
                // than continuing from the last delay.
                attempt = 0;
                state?.SetConnected(config.Token, true);
                log.LogInformation("[{Coordinator}] Zigbee coordinator connected to {Host}", Short, new Uri(cyrerixUrl).Host);

                // Inventory goes out before any command is read, so the server learns the network
                // and devices first on every reconnect.
                await SendInventoryAsync(ct);
                await ReceiveAsync(ws, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (WebSocketMessageTooLargeException ex)
            {
                log.LogWarning("[{Coordinator}] The server sent a message over {Limit} bytes; reconnecting", Short, ex.Limit);
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or InvalidOperationException or System.IO.IOException)
            {
                // Link errors are expected while the server is down; they are logged at debug
                // level, and the reconnect message below keeps the log readable.
                log.LogDebug(ex, "[{Coordinator}] Zigbee link error", Short);
            }
            finally
            {
                // Cleared in finally, so events raised by the radio after a drop are dropped
                // rather than sent on a dead socket.
                _socket = null;
                state?.SetConnected(config.Token, false);
            }

            attempt++;
            // The exponent is capped at 6, so Math.Pow never overflows on long outages: attempts
            // 1..6 wait 2, 4, 8, 16, 32, 64 s, then maxBackoffSeconds (60 by default) clips every
            // delay, 64 included.
            var delay = Math.Min(maxBackoffSeconds, Math.Pow(2, Math.Min(attempt, 6)));
            // Five lines to remember it is still trying, then once per ten attempts.
            if (attempt <= 5 || attempt % 10 == 0)
            {
                log.LogInformation("[{Coordinator}] Reconnecting the Zigbee link in {Delay:0} s (attempt {Attempt})", Short, delay, attempt);
            }

            try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
            catch (OperationCanceledException) { break; }
        }

        // The radio outlives every connection and is released only here, after the loop ends on
        // shutdown.
        if (_radio is not null)
        {
            await _radio.DisposeAsync();
        }
    }

    /// Turns the dongle on and keeps retrying while it is not available — a service starts at boot,
    /// often before its dongle is there.
    private async Task StartRadioAsync(CancellationToken ct)
    {
        // One state file per coordinator, so several coordinators on one machine keep their own networks.
        var dir = Path.Combine(Services.DataPaths.DataDir, "zigbee");
        Directory.CreateDirectory(dir);
        if (!OperatingSystem.IsWindows())
        {
            // Owner-only access, since the state files hold this coordinator's network state.
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // Keyed by the first eight characters of the token, so two tokens sharing that prefix
        // would share one state file.
        var stateFile = Path.Combine(dir, $"edge-gateway-{Short}.json");

        var delay = 5.0;
        while (!ct.IsCancellationRequested)
        {
            // A fresh instance each attempt, because a failed one has been disposed.
            var radio = radios.Create(config.SerialPort, stateFile);
            try
            {
                // Handlers are attached before StartAsync, so events raised during start-up are
                // not missed; they are dropped anyway while no link is up.
                radio.DeviceReported += (_, e) => Forward(ZigbeeLink.ToMessage(e));
                radio.DeviceInterviewed += (_, e) => Forward(new ZigbeeLink.Interviewed(
                    e.Eui64.Format(),
                    e.Manufacturer,
                    e.Model,
                    e.Endpoints.ToArray()));
                radio.DeviceLeft += (_, e) => Forward(new ZigbeeLink.Left(e.Eui64.Format(), e.Removed));

                await radio.StartAsync(ct);
                // Assigned only after a successful start, so _radio is either null or running.
                _radio = radio;
                log.LogInformation("[{Coordinator}] Zigbee coordinator running on {Port}", Short, config.SerialPort);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                await radio.DisposeAsync();
                return;
            }
            catch (Exception ex)
            {
                await radio.DisposeAsync();
                log.LogWarning("[{Coordinator}] Zigbee dongle on {Port} not available: {Message}; retrying in {Delay:0} s",
                    Short,
                    config.SerialPort,
                    ex.Message,
                    delay);

                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); }
                catch (OperationCanceledException) { return; }
                // Doubles from 5 s and is capped at 60 s: 5, 10, 20, 40, 60, 60...
                delay = Math.Min(delay * 2, 60);
            }
        }
    }

    private string WsUrl() => EdgeServerUrl.WebSocket(cyrerixUrl, $"edge/gateway/{config.Token}", false).AbsoluteUri;

    /// What this machine already knows: its own build, the network if one is formed, and every
    /// Zigbee device it has paired.
    private async Task SendInventoryAsync(CancellationToken ct)
    {
        // The 1 is sent as a fixed value alongside the build version and runtime identifier.
        await SendAsync(new ZigbeeLink.Hello(Services.AppInfo.Version, 1, RuntimeInformation.RuntimeIdentifier), ct);

        var network = _radio?.Network;
        // Null until a network is formed; the server then receives only the hello and devices.
        if (network is not null)
        {
            await SendAsync(new ZigbeeLink.Network(network.PanId, network.Channel, network.CoordinatorEui64), ct);
        }

        // Every device is re-sent on each connect, so the server can rebuild its view after either
        // side restarts.
        var snapshots = _radio?.GetDeviceSnapshots() ?? [];
        foreach (var snapshot in snapshots)
        {
            await SendAsync(new ZigbeeLink.Interviewed(snapshot.Eui64.Format(), snapshot.Manufacturer, snapshot.Model, snapshot.Endpoints.ToArray()), ct);
        }
    }

    private IZigbeeCoordinator? _radio;
    private volatile ClientWebSocket? _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private async Task ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // 256 KiB bounds a single message, so a peer cannot exhaust this edge with an oversized one.
        // The buffer is allocated once per connection and reused for every receive: a message is
        // already fully decoded before the next receive, so the bytes can be overwritten.
        var scratch = new byte[16 * 1024];

        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            // Messages above 256 KiB of any type raise WebSocketMessageTooLargeException, which is
            // caught in ExecuteAsync, so it ends just the link rather than the worker.
            var message = await WebSocketMessageReader.ReadAsync(ws, scratch, _ => 256 * 1024, ct);
            if (message is null)
            {
                break;
            }

            // Payload may alias scratch; it is decoded below before the next read overwrites it.
            if (message is not { Type: WebSocketMessageType.Text, Payload: var payload } || ZigbeeLink.TypeOf(payload.Span) != "zb.cmd")
            {
                continue;
            }

            var cmd = ZigbeeLink.Decode<ZigbeeLink.Command>(payload.Span);
            if (cmd is null)
            {
                continue;
            }

            // Off the receive loop, so a slow radio operation does not hold up the next message.
            _ = Task.Run(() => ExecuteAsync(cmd, ct), ct);
        }
    }

    private async Task ExecuteAsync(ZigbeeLink.Command cmd, CancellationToken ct)
    {
        ZigbeeLink.Result result;
        // A missing or unparsable ExpiresAt counts as never expiring; RoundtripKind keeps an
        // explicit offset or Z so the UTC comparison holds.
        if (DateTime.TryParse(cmd.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var expires)
            && expires.ToUniversalTime() < DateTime.UtcNow)
        {
            result = new ZigbeeLink.Result(cmd.Id, ZclStatus.Failure, "Expired before it reached the edge.");
        }
        else if (_radio is null)
        {
            result = new ZigbeeLink.Result(cmd.Id, ZclStatus.NoRoute, "The coordinator is not running.");
        }
        else
        {
            try
            {
                // Id is captured before the call, so the result still carries the Id the command
                // arrived with.
                var id = cmd.Id;
                var status = await ZigbeeLink.ExecuteAsync(_radio, cmd, ct);
                result = new ZigbeeLink.Result(id, status);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.LogWarning(ex, "[{Coordinator}] Zigbee operation {Op} failed", Short, cmd.Op);
                result = new ZigbeeLink.Result(cmd.Id, ZclStatus.Failure, ex.Message);
            }
        }

        try
        {
            await SendAsync(result, ct);
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            // The link went down between the radio finishing and the answer leaving.
            log.LogDebug("[{Coordinator}] Result of {Op} not delivered: link closed", Short, cmd.Op);
        }
    }

    /// Hands an event to a send task without waiting for the socket: the radio raises these from
    /// inside its own processing and must not stall. An event while the link is down is dropped.
    private void Forward<T>(T message)
    {
        var ws = _socket;
        if (ws is null || ws.State != WebSocketState.Open)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // CancellationToken.None, because these sends are not tied to a caller's token; a
                // closed link ends them through the caught exceptions.
                await SendAsync(message, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
            {
                log.LogDebug("[{Coordinator}] Zigbee event not delivered: link closed", Short);
            }
        });
    }

    private async Task SendAsync<T>(T message, CancellationToken ct)
    {
        var ws = _socket; // Snapshot: the connection may have gone away between this check and the send.

        if (ws is null || ws.State != WebSocketState.Open)
        {
            return;
        }

        var bytes = ZigbeeLink.Encode(message);
        // ClientWebSocket allows only one send at a time; the lock serialises inventory, results
        // and forwarded events.
        await _sendLock.WaitAsync(ct);

        try
        {
            // Snapshotting ws does not stop it closing before the send; callers catch the
            // resulting exceptions.
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
