using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using EmberZNet;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// The server's side of an edge's Zigbee radio: every operation is sent over the edge's socket as a
/// command and completed by the matching result, and the edge's events are raised here as this
/// coordinator's events.
/// </summary>
public sealed class RemoteZigbeeCoordinator : IZigbeeCoordinator, IAsyncDisposable
{
    /// <summary>One per edge: they are independent radios and must not serialize on each other.</summary>
    public RemoteZigbeeCoordinator(WebSocket socket, ILogger log)
    {
        m_Socket = socket;
        m_Log = log;
    }

    private readonly WebSocket m_Socket;
    private readonly ILogger m_Log;

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ZigbeeLink.Result>> _pending = new();

    public event EventHandler<DeviceReportEventArgs>? DeviceReported;
    public event EventHandler<DeviceInterviewedEventArgs>? DeviceInterviewed;
    public event EventHandler<DeviceLeftEventArgs>? DeviceLeft;
    /// <summary>Never raised across the link.</summary>
    public event EventHandler<DeviceJoinedEventArgs>? DeviceJoined { add { } remove { } }
    /// <summary>
    /// What <see cref="Handle"/> last learned about the edge's network — its PAN, its channel and its
    /// coordinator.
    /// </summary>
    public ZigbeeNetworkInfo? Network { get; private set; }
    public event Action? NetworkChanged;

    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;  // the socket is already open

    /// <summary>
    /// One event arrived from the edge: decode it and complete the command waiting on it, or raise the
    /// matching event. Returns <see langword="false"/> for a shape this side does not know or cannot decode.
    /// </summary>
    public bool Handle(ReadOnlySpan<byte> json)
    {
        switch (ZigbeeLink.TypeOf(json))
        {
            // A message whose type is known but does not decode falls through to default and is
            // reported as unhandled.
            case "zb.network" when ZigbeeLink.Decode<ZigbeeLink.Network>(json) is { } msg:
                Network = new ZigbeeNetworkInfo(msg.PanId, msg.Channel, msg.Coordinator);

                NetworkChanged?.Invoke();
                break;

            case "zb.interviewed" when ZigbeeLink.Decode<ZigbeeLink.Interviewed>(json) is { } msg:
                DeviceInterviewed?.Invoke(this, new DeviceInterviewedEventArgs
                {
                    Eui64 = ulong.Parse(msg.Eui, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Endpoints = msg.Endpoints,
                    Manufacturer = msg.Manufacturer,
                    Model = msg.Model,
                });

                break;

            case "zb.report" when ZigbeeLink.Decode<ZigbeeLink.Report>(json) is { } msg:
                DeviceReported?.Invoke(this, ZigbeeLink.FromMessage(msg));
                break;

            case "zb.left" when ZigbeeLink.Decode<ZigbeeLink.Left>(json) is { } msg:
                DeviceLeft?.Invoke(this, new DeviceLeftEventArgs
                {
                    Eui64 = ulong.Parse(msg.Eui, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                    Removed = msg.Removed,
                });
                break;

            case "zb.result" when ZigbeeLink.Decode<ZigbeeLink.Result>(json) is { } msg:
                // A result whose id has no waiter (timed out, cancelled, or already failed) is
                // ignored but still counts as handled.
                if (_pending.TryRemove(msg.Id, out var op)) op.TrySetResult(msg);

                break;

            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Send one command and wait for the edge's answer to it — the method every operation below
    /// funnels into, and the place the waiting is bounded.
    /// </summary>
    /// <param name="op">The operation name.</param>
    /// <param name="eui">The addressed device, as this service's identifier form (<c>null</c> for a command aimed at the network).</param>
    /// <param name="ep">The endpoint to answer on.</param>
    /// <param name="args">The operation's named values — the ones <paramref name="op"/> needs, and none it does not.</param>
    /// <param name="ct">Cancels the send and the wait.</param>
    /// <returns>The radio's answer; an error the edge reports with it is logged as a debug line.</returns>
    /// <remarks>
    /// <c>ZigbeeLink.CommandTimeout</c> bounds the wait, and an answer that never arrives is reported as
    /// <see cref="ZclStatus.Timeout"/>. A socket that closes mid-command (<see cref="ObjectDisposedException"/>
    /// or <see cref="WebSocketException"/>) is the edge having gone away — answered with
    /// <see cref="ZclStatus.NoRoute"/> rather than surfaced.
    /// </remarks>
    private async Task<ZclStatus> SendAsync(string op, string? eui, byte ep, ZigbeeLink.OpArgs args, CancellationToken ct)
    {
        // The id is the only link between this command and its answer: Handle completes whichever
        // waiter is registered under the result's id.
        var id = Guid.NewGuid();

        // Continuations run asynchronously so TrySetResult in Handle or Fail does not run the
        // caller's continuation inline on the socket-reading thread.
        var done = new TaskCompletionSource<ZigbeeLink.Result>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Registered before the send, so an answer that arrives before the send call returns still
        // finds its waiter; registering afterwards could drop it and leave the call to time out.
        _pending[id] = done;

        try
        {
            // The expiry sent to the edge is one CommandTimeout from now, the same span this side
            // waits, so both ends give up at about the same moment; with a 10 s timeout, a command
            // sent at 12:00:00Z carries 12:00:10Z.
            var now = DateTime.UtcNow + ZigbeeLink.CommandTimeout;
            // Round-trip "o" format in the invariant culture gives an ISO 8601 UTC stamp the edge
            // can parse whatever the server's locale.
            var ttl = now.ToString("o", CultureInfo.InvariantCulture);

            var command = ZigbeeLink.Encode(new ZigbeeLink.Command(id, op, eui, ep, args, ttl, "zb.cmd"));

            // A WebSocket allows only one send at a time, so concurrent commands take turns here;
            // the lock covers the send alone, not the wait for the answer.
            await _sendLock.WaitAsync(ct);

            try
            {
                await m_Socket.SendAsync(new ArraySegment<byte>(command), WebSocketMessageType.Text, endOfMessage: true, ct);
            }
            finally
            {
                _sendLock.Release();
            }

            // WaitAsync throws TimeoutException when CommandTimeout passes, which the catch below
            // turns into ZclStatus.Timeout; cancelling ct surfaces as OperationCanceledException
            // to the caller.
            var result = await done.Task.WaitAsync(ZigbeeLink.CommandTimeout, ct);

            if (result.Error is { } error)
                m_Log.LogDebug("Edge radio: {Op} on {Eui}: {Error}", op, eui, error);

            return result.Status;
        }
        catch (TimeoutException)
        {
            return ZclStatus.Timeout;
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
            return ZclStatus.NoRoute;
        }
        finally
        {
            // Removed on every exit — answered, timed out, cancelled or failed — so a late answer
            // finds no waiter and is dropped, and the map does not grow.
            _pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Answer for a link that can no longer speak: every command still waiting resolves as
    /// <see cref="ZclStatus.NoRoute"/>, so a caller awaiting one is never left to discover the socket
    /// closed by waiting out <c>ZigbeeLink.CommandTimeout</c>.
    /// </summary>
    public void Fail()
    {
        // TrySetResult leaves any waiter already completed by its own answer untouched; the
        // entries themselves are removed by each SendAsync's finally.
        foreach (var (id, tcs) in _pending)
            tcs.TrySetResult(new ZigbeeLink.Result(id, ZclStatus.NoRoute, "The edge disconnected.", "zb.result"));
    }

    // ─── IZigbeeCoordinator — each operation one command ───

    public async Task OpenJoinWindowAsync(byte seconds, CancellationToken ct) => Check(await SendAsync("permitJoin", eui: null, 0, new ZigbeeLink.OpArgs { Seconds = seconds }, ct));
    /// <summary>
    /// Zero seconds is how the radio is told to close the join window, so closing reuses the
    /// permitJoin command.
    /// </summary>
    public async Task CloseJoinWindowAsync(CancellationToken ct) => Check(await SendAsync("permitJoin", eui: null, 0, new ZigbeeLink.OpArgs { Seconds = 0 }, ct));

    /// <summary>The radio's leave, not the model's deletion: <c>true</c> when the edge answered <see cref="ZclStatus.Success"/>.</summary>
    public async Task<bool> RemoveDeviceAsync(string eui64, CancellationToken ct) => await SendAsync("remove", eui64, 0, new ZigbeeLink.OpArgs(), ct) == ZclStatus.Success;

    /// <summary>Empty by design — this side holds no device state.</summary>
    public IReadOnlyList<DeviceSnapshot> GetDeviceSnapshots() => [];

    public Task<ZclStatus> SetOnOffAsync(string eui64, byte endpoint, bool on, CancellationToken ct) => SendAsync("onoff", eui64, endpoint, new ZigbeeLink.OpArgs { On = on }, ct);
    public Task<ZclStatus> ToggleAsync(string eui64, byte endpoint, CancellationToken ct) => SendAsync("toggle", eui64, endpoint, new ZigbeeLink.OpArgs(), ct);
    public Task<ZclStatus> PulseAsync(string eui64, byte endpoint, int durationMs, CancellationToken ct) => SendAsync("pulse", eui64, endpoint, new ZigbeeLink.OpArgs { DurationMs = durationMs }, ct);
    public Task<ZclStatus> SetLevelAsync(string eui64, byte endpoint, byte level, ushort transitionTimeDs, CancellationToken ct) => SendAsync("level", eui64, endpoint, new ZigbeeLink.OpArgs { Level = level, Transition = transitionTimeDs }, ct);
    public Task<ZclStatus> SetColorTemperatureAsync(string eui64, byte endpoint, ushort mireds, ushort transitionTimeDs, CancellationToken ct) => SendAsync("colorTemp", eui64, endpoint, new ZigbeeLink.OpArgs { Mireds = mireds, Transition = transitionTimeDs }, ct);
    public Task<ZclStatus> SetColorAsync(string eui64, byte endpoint, byte hue, byte saturation, ushort transitionTimeDs, CancellationToken ct) => SendAsync("color", eui64, endpoint, new ZigbeeLink.OpArgs { Hue = hue, Saturation = saturation, Transition = transitionTimeDs }, ct);

    public Task<ZclStatus> MoveWindowCoveringAsync(string eui64, byte endpoint, CoverCommand cmd, byte liftPercent, CancellationToken ct) => SendAsync("cover", eui64, endpoint, new ZigbeeLink.OpArgs { Cover = cmd, Lift = liftPercent }, ct);

    /// <summary>In what the operator means (<c>true</c> = locked).</summary>
    public Task<ZclStatus> SetLockAsync(string eui64, byte endpoint, bool locked, CancellationToken ct) => SendAsync("lock", eui64, endpoint, new ZigbeeLink.OpArgs { Locked = locked }, ct);

    public Task<ZclStatus> SetThermostatSetpointAsync(string eui64, byte endpoint, short setpointCelsius100ths, CancellationToken ct) => SendAsync("setpoint", eui64, endpoint, new ZigbeeLink.OpArgs { Setpoint = setpointCelsius100ths }, ct);
    public Task<ZclStatus> SetThermostatModeAsync(string eui64, byte endpoint, ThermostatSystemMode mode, CancellationToken ct) => SendAsync("mode", eui64, endpoint, new ZigbeeLink.OpArgs { Mode = mode }, ct);
    public Task<ZclStatus> SetFanModeAsync(string eui64, byte endpoint, FanMode mode, CancellationToken ct) => SendAsync("fan", eui64, endpoint, new ZigbeeLink.OpArgs { Fan = mode }, ct);

    public Task<ZclStatus> StartWarningAsync(string eui64, byte endpoint, WarningMode mode, ushort durationSeconds, bool strobe, CancellationToken ct) => SendAsync("warn", eui64, endpoint, new ZigbeeLink.OpArgs { Warning = mode, Duration = durationSeconds, Strobe = strobe }, ct);

    public Task<ZclStatus> StopWarningAsync(string eui64, byte endpoint, CancellationToken ct) => SendAsync("stopWarn", eui64, endpoint, new ZigbeeLink.OpArgs(), ct);
    public Task<ZclStatus> SquawkAsync(string eui64, byte endpoint, CancellationToken ct) => SendAsync("squawk", eui64, endpoint, new ZigbeeLink.OpArgs(), ct);

    /// <summary>
    /// For the operations whose answer is "did the command land": anything but
    /// <see cref="ZclStatus.Success"/> is thrown as an <see cref="InvalidOperationException"/>.
    /// </summary>
    private static void Check(ZclStatus status)
    {
        // Used only by the join-window operations, which return no status; device operations hand
        // the status back instead of throwing.
        if (status != ZclStatus.Success)
            throw new InvalidOperationException($"The edge's coordinator answered {status}.");
    }

    public ValueTask DisposeAsync()
    {
        // Waiters are released as LinkDown before the lock is disposed, so no caller is left
        // waiting on a coordinator that is gone.
        Fail();
        _sendLock.Dispose();

        return ValueTask.CompletedTask;
    }
}
