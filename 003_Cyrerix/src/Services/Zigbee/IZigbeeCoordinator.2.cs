/*
 * Contract for a Zigbee coordinator: StartAsync starts it, and callers can then open or close a
 * join window, remove devices, read device snapshots and send commands addressed by an EUI-64
 * string and endpoint. Join, interview, report and leave notifications arrive through events. Each
 * control call returns the ZclStatus of its command, and the coordinator is disposed
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using EmberZNet;

namespace Cyrerix.Services.Zigbee;

public interface IZigbeeCoordinator : IAsyncDisposable
{
	event EventHandler<DeviceReportEventArgs> DeviceReported;
	event EventHandler<DeviceInterviewedEventArgs> DeviceInterviewed;
	event EventHandler<DeviceLeftEventArgs> DeviceLeft;
	event EventHandler<DeviceJoinedEventArgs> DeviceJoined;

	Task StartAsync(CancellationToken ct);

	ZigbeeNetworkInfo Network { get; }

	/// <summary>
	/// The seconds count is a byte, so one join window lasts at most 255 seconds.
	/// </summary>
	Task OpenJoinWindowAsync(byte seconds, CancellationToken ct);
	Task CloseJoinWindowAsync(CancellationToken ct);
	/// <summary>
	/// Unlike the control calls, removal reports its result as a bool rather than a ZclStatus.
	/// </summary>
	Task<bool> RemoveDeviceAsync(string eui64, CancellationToken ct);

	IReadOnlyList<DeviceSnapshot> GetDeviceSnapshots();

	Task<ZclStatus> SetOnOffAsync(string eui64, byte endpoint, bool on, CancellationToken ct);
	Task<ZclStatus> ToggleAsync(string eui64, byte endpoint, CancellationToken ct);

	Task<ZclStatus> PulseAsync(string eui64, byte endpoint, int durationMs, CancellationToken ct);

	/// <summary>
	/// Level is a byte, so it spans 0–255, and the transition time is the same ushort that the
	/// colour calls take.
	/// </summary>
	Task<ZclStatus> SetLevelAsync(string eui64, byte endpoint, byte level, ushort transitionTimeDs, CancellationToken ct);

	Task<ZclStatus> SetColorTemperatureAsync(string eui64, byte endpoint, ushort mireds, ushort transitionTimeDs, CancellationToken ct);
	Task<ZclStatus> SetColorAsync(string eui64, byte endpoint, byte hue, byte saturation, ushort transitionTimeDs, CancellationToken ct);
	Task<ZclStatus> MoveWindowCoveringAsync(string eui64, byte endpoint, CoverCommand cmd, byte liftPercent, CancellationToken ct);
	Task<ZclStatus> SetLockAsync(string eui64, byte endpoint, bool locked, CancellationToken ct);
	/// <summary>
	/// The setpoint is a signed short, so values below zero fit; its name gives hundredths of a
	/// degree, so 21.5 °C would be 2150.
	/// </summary>
	Task<ZclStatus> SetThermostatSetpointAsync(string eui64, byte endpoint, short setpointCelsius100ths, CancellationToken ct);
	Task<ZclStatus> SetThermostatModeAsync(string eui64, byte endpoint, ThermostatSystemMode mode, CancellationToken ct);
	Task<ZclStatus> SetFanModeAsync(string eui64, byte endpoint, FanMode mode, CancellationToken ct);
	Task<ZclStatus> StartWarningAsync(string eui64, byte endpoint, WarningMode mode, ushort durationSeconds, bool strobe, CancellationToken ct);
	Task<ZclStatus> StopWarningAsync(string eui64, byte endpoint, CancellationToken ct);
	Task<ZclStatus> SquawkAsync(string eui64, byte endpoint, CancellationToken ct);
}
