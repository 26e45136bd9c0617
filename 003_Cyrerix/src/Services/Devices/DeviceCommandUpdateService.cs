/*
 * Offers a two-int async event and gives the base class its current subscribers as an array.
 */
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Devices;

public sealed class DeviceCommandUpdateService : UpdateFanout
{
    public DeviceCommandUpdateService(ILogger<DeviceCommandUpdateService> logger)
        : base(logger, "DeviceCommandUpdateService")
    {
    }

    public event Func<int, int, Task>? CommandUpdated;

    protected override Func<int, int, Task>[]? Handlers
    {
        get
        {
            // Reading the event once keeps the null check and subscriber list on one snapshot.
            var h = CommandUpdated;
            return h == null ? null : [.. h.GetInvocationList().Cast<Func<int, int, Task>>()];
        }
    }
}
