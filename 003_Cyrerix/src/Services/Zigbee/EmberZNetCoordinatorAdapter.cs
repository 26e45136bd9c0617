/*
 * Adapts the EmberZNet stack to the hub's vendor-neutral coordinator interface. The constructor
 * builds the wrapped coordinator and forwards its four device events. StartAsync starts the stack,
 * then reads the network parameters and caches them, so Network stays null until both steps
 * succeed. Join-window, removal, snapshot and cluster commands forward directly; only
 * SetLevelAsync and StartWarningAsync add fixed arguments. Disposal is handed to the wrapped
 * coordinator.
 */
using EmberZNet;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// Wraps the host's <see cref="EmberZNetCoordinator"/> behind <see cref="IZigbeeCoordinator"/> so the vendor-neutral
/// runtime doesn't need to know which surface area EmberZNet exposes. The join-window operations delegate directly.
/// </summary>
public sealed class EmberZNetCoordinatorAdapter : IZigbeeCoordinator
{
    /// <summary>
    /// Created and owned by this adapter for its whole life; DisposeAsync releases it.
    /// </summary>
    private readonly EmberZNetCoordinator _c;
    /// <summary>
    /// Set only at the end of StartAsync. If starting or reading parameters throws, it keeps its
    /// previous value, which is null on a first start.
    /// </summary>
    private ZigbeeNetworkInfo? _network;

    public EmberZNetCoordinatorAdapter(string serialPort, string stateFile, ILogger logger)
    {
        // The per-slot state file path is passed to the stack unchanged.
        _c = new EmberZNetCoordinator(serialPort, logger, 115200, stateFile);
        // Each handler re-raises with the adapter as sender and the original event args, so
        // subscribers on the interface never see the inner coordinator. A handler that is null at
        // raise time is skipped by the null-conditional call.
        _c.DeviceReported += (s, e) => DeviceReported?.Invoke(this, e);
        _c.DeviceInterviewed += (s, e) => DeviceInterviewed?.Invoke(this, e);
        _c.DeviceLeft += (s, e) => DeviceLeft?.Invoke(this, e);
        _c.DeviceJoined += (s, e) => DeviceJoined?.Invoke(this, e);
    }

    public ZigbeeNetworkInfo? Network => _network;

    public event EventHandler<DeviceReportEventArgs>? DeviceReported;
    public event EventHandler<DeviceInterviewedEventArgs>? DeviceInterviewed;
    public event EventHandler<DeviceLeftEventArgs>? DeviceLeft;
    public event EventHandler<DeviceJoinedEventArgs>? DeviceJoined;

    public async Task StartAsync(CancellationToken ct)
    {
        await _c.StartAsync(ct: ct);
        // Parameters are read after StartAsync returns, because the network info below is built
        // from them.
        EmberNetworkParameters nwk = await _c.GetNetworkParametersAsync(ct);
        // The EUI64 becomes 16 uppercase hex digits with no separators; for example,
        // 0x00158D0000ABCDEF gives "00158D0000ABCDEF".
        _network = new ZigbeeNetworkInfo(nwk.PanId, nwk.RadioChannel, ZigbeeAddress.Format(_c.Eui64));
    }

    public Task OpenJoinWindowAsync(byte seconds, CancellationToken ct) => _c.OpenJoinWindowAsync(seconds, ct);
    public Task CloseJoinWindowAsync(CancellationToken ct) => _c.CloseJoinWindowAsync(ct);
    public Task<bool> RemoveDeviceAsync(string eui64, CancellationToken ct) => _c.RemoveDeviceAsync(eui64, ct: ct);
    public IReadOnlyList<DeviceSnapshot> GetDeviceSnapshots() => _c.GetDeviceSnapshots();

    public Task<ZclStatus> SetOnOffAsync(string eui64, byte endpoint, bool on, CancellationToken ct) => _c.SetOnOffAsync(eui64, endpoint, on, ct);
    public Task<ZclStatus> ToggleAsync(string eui64, byte endpoint, CancellationToken ct) => _c.ToggleAsync(eui64, endpoint, ct);
    public Task<ZclStatus> PulseAsync(string eui64, byte endpoint, int durationMs, CancellationToken ct) => _c.PulseAsync(eui64, endpoint, durationMs, ct);
    /// <summary>
    /// withOnOff is always true here, so callers of the interface cannot choose a level change
    /// without it.
    /// </summary>
    public Task<ZclStatus> SetLevelAsync(string eui64, byte endpoint, byte level, ushort transitionTimeDs, CancellationToken ct) =>
        _c.SetLevelAsync(eui64, endpoint, level, transitionTimeDs, withOnOff: true, ct);
    public Task<ZclStatus> SetColorTemperatureAsync(string eui64, byte endpoint, ushort mireds, ushort transitionTimeDs, CancellationToken ct) =>
        _c.SetColorTemperatureAsync(eui64, endpoint, mireds, transitionTimeDs, ct);
    public Task<ZclStatus> SetColorAsync(string eui64, byte endpoint, byte hue, byte saturation, ushort transitionTimeDs, CancellationToken ct) =>
        _c.SetColorAsync(eui64, endpoint, hue, saturation, transitionTimeDs, ct);
    public Task<ZclStatus> MoveWindowCoveringAsync(string eui64, byte endpoint, CoverCommand cmd, byte liftPercent, CancellationToken ct) => _c.MoveWindowCoveringAsync(eui64, endpoint, cmd, liftPercent, ct);
    public Task<ZclStatus> SetLockAsync(string eui64, byte endpoint, bool locked, CancellationToken ct) => _c.SetLockAsync(eui64, endpoint, locked, ct);
    public Task<ZclStatus> SetThermostatSetpointAsync(string eui64, byte endpoint, short setpointCelsius100ths, CancellationToken ct) => _c.SetThermostatSetpointAsync(eui64, endpoint, setpointCelsius100ths, ct: ct);
    public Task<ZclStatus> SetThermostatModeAsync(string eui64, byte endpoint, ThermostatSystemMode mode, CancellationToken ct) => _c.SetThermostatModeAsync(eui64, endpoint, mode, ct);
    public Task<ZclStatus> SetFanModeAsync(string eui64, byte endpoint, FanMode mode, CancellationToken ct) => _c.SetFanModeAsync(eui64, endpoint, mode, ct);
    /// <summary>
    /// The siren level is fixed at High; the interface exposes no level parameter.
    /// </summary>
    public Task<ZclStatus> StartWarningAsync(string eui64, byte endpoint, WarningMode mode, ushort durationSeconds, bool strobe, CancellationToken ct) =>
        _c.StartWarningAsync(eui64, endpoint, mode, durationSeconds, strobe, SirenLevel.High, ct);
    public Task<ZclStatus> StopWarningAsync(string eui64, byte endpoint, CancellationToken ct) => _c.StopWarningAsync(eui64, endpoint, ct);
    public Task<ZclStatus> SquawkAsync(string eui64, byte endpoint, CancellationToken ct) => _c.SquawkAsync(eui64, endpoint, ct: ct);

    /// <summary>
    /// Only the wrapped coordinator is disposed; this adapter keeps no other resources.
    /// </summary>
    public ValueTask DisposeAsync() => _c.DisposeAsync();
}
