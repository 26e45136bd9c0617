/*
 * Sends one outbound command over the device protocol the transport declares.
 */
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

public interface IDeviceTransport
{
	DeviceProtocol Protocol { get; }

	Task<TransportResult> SendAsync(OutboundCommand command, CancellationToken ct);
}
