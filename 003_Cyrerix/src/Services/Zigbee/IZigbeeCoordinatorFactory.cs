using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Zigbee;

/// <summary>Creates the <see cref="IZigbeeCoordinator"/> the supervisor owns for a host-backed slot.</summary>
public interface IZigbeeCoordinatorFactory
{
    /// <param name="serialPort">Serial port path -- an ember-ash provider, or "tcp:host:port" for a gateway stream.</param>
    /// <param name="stateFile">Per-slot state-file path.</param>
    IZigbeeCoordinator Create(string serialPort, string stateFile);
}

/// <inheritdoc cref="IZigbeeCoordinatorFactory"/>
public sealed class EmberZNetCoordinatorFactory(ILoggerFactory loggers) : IZigbeeCoordinatorFactory
{
    /// <summary>
    /// Each call creates a new radio stack on the port, so the caller owns the result and must
    /// dispose it before creating another for the same port or state file.
    /// </summary>
    public IZigbeeCoordinator Create(string serialPort, string stateFile)
        => new EmberZNetCoordinatorAdapter(serialPort, stateFile, loggers.CreateLogger("EmberZNet"));
}
