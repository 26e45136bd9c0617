/*
 * Contract for a provider serving device tokens: it takes an RTSP URL and an optional snapshot
 * interval, switches live demand, stops, and raises DataReady and SnapshotReady events.
 */
namespace Cyrerix.Edge;

public interface IDeviceProvider
{
    string ProviderType { get; }

    IReadOnlyList<Guid> DeviceTokens { get; }

    bool IsRunning { get; }

    Task ApplyConfigAsync(string rtspUrl, int? snapshotIntervalSeconds);

    Task SetLiveDemandAsync(bool demanded);

    Task StopAsync(CancellationToken ct);

    event Action<Guid, byte[], bool, bool> DataReady;

    event Action<Guid, byte[]> SnapshotReady;
}
