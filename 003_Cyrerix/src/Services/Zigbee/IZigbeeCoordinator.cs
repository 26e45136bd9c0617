using EmberZNet;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// The radio-facing API each coordinator instance exposes. Abstracts over the host's own <see cref="EmberZNetCoordinator"/>
/// (or a host-only coordinator's streamed equivalent) so the vendor-neutral runtime can hold any of them uniformly.
/// </summary>
public interface IZigbeeCoordinator : IAsyncDisposable
{
    /// <summary>The formed network's parameters, or <c>null</c> if the network hasn't formed yet.</summary>
    ZigbeeNetworkInfo? Network { get; }

    /// <summary>
    /// Raised by the implementation re-sending the radio's own events with itself as sender, so
    /// handlers see the coordinator instance rather than the underlying stack.
    /// </summary>
    event EventHandler<DeviceReportEventArgs>? DeviceReported;
    event EventHandler<DeviceInterviewedEventArgs>? DeviceInterviewed;
    event EventHandler<DeviceLeftEventArgs>? DeviceLeft;
    event EventHandler<DeviceJoinedEventArgs>? DeviceJoined;

    /// <summary>
    /// Network stays null until this completes, so callers must await it before reading the formed
    /// network's parameters.
    /// </summary>
    Task StartAsync(CancellationToken ct);
    /// <summary>
    /// The window length is a byte, so a single call can open pairing for at most 255 seconds.
    /// </summary>
    Task OpenJoinWindowAsync(byte seconds, CancellationToken ct);
    Task CloseJoinWindowAsync(CancellationToken ct);
    /// <summary>
    /// The address uses the sixteen-digit uppercase hex form produced by ZigbeeAddress.Format, with
    /// no separators.
    /// </summary>
    Task<bool> RemoveDeviceAsync(string eui64, CancellationToken ct);
    IReadOnlyList<DeviceSnapshot> GetDeviceSnapshots();

    // Per-command Zigbee cluster helpers (On/Off, Level, Color, WindowCovering, Door Lock, Thermostat, Fan, IAS WD, ...).
    // Each is a single-shot ZCL op from the hub.
    Task<ZclStatus> SetOnOffAsync(string eui64, byte endpoint, bool on, CancellationToken ct);
    Task<ZclStatus> ToggleAsync(string eui64, byte endpoint, CancellationToken ct);
    Task<ZclStatus> PulseAsync(string eui64, byte endpoint, int durationMs, CancellationToken ct);
    /// <summary>
    /// Transition time is in deciseconds, so a value of 10 fades over one second.
    /// </summary>
    Task<ZclStatus> SetLevelAsync(string eui64, byte endpoint, byte level, ushort transitionTimeDs, CancellationToken ct);
    Task<ZclStatus> SetColorTemperatureAsync(string eui64, byte endpoint, ushort mireds, ushort transitionTimeDs, CancellationToken ct);
    Task<ZclStatus> SetColorAsync(string eui64, byte endpoint, byte hue, byte saturation, ushort transitionTimeDs, CancellationToken ct);
    Task<ZclStatus> MoveWindowCoveringAsync(string eui64, byte endpoint, CoverCommand cmd, byte liftPercent, CancellationToken ct);
    Task<ZclStatus> SetLockAsync(string eui64, byte endpoint, bool locked, CancellationToken ct);
    /// <summary>
    /// The setpoint is in hundredths of a degree Celsius, so 21.5 degrees is passed as 2150.
    /// </summary>
    Task<ZclStatus> SetThermostatSetpointAsync(string eui64, byte endpoint, short setpointCelsius100ths, CancellationToken ct);
    Task<ZclStatus> SetThermostatModeAsync(string eui64, byte endpoint, ThermostatSystemMode mode, CancellationToken ct);
    Task<ZclStatus> SetFanModeAsync(string eui64, byte endpoint, FanMode mode, CancellationToken ct);
    Task<ZclStatus> StartWarningAsync(string eui64, byte endpoint, WarningMode mode, ushort durationSeconds, bool strobe, CancellationToken ct);
    Task<ZclStatus> StopWarningAsync(string eui64, byte endpoint, CancellationToken ct);
    Task<ZclStatus> SquawkAsync(string eui64, byte endpoint, CancellationToken ct);
}
