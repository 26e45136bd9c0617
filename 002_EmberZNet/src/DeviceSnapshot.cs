namespace EmberZNet;

/// <summary>
/// Immutable, thread-safe view of a device. ZigbeeDevice itself is exposed via
/// an internal dictionary that's mutated from multiple threads; reads inside an
/// event handler are racy, so the public DeviceChanged event publishes one of
/// these snapshots taken at fire time.
/// </summary>
public record DeviceSnapshot(
    ulong Eui64,
    ushort NodeId,
    string Manufacturer,
    string Model,
    string SWBuild,
    string PowerSource,
    DateTimeOffset JoinedAt,
    DateTimeOffset LastSeen,
    byte LastLqi,
    IReadOnlyList<EndpointInfo> Endpoints,
    IReadOnlyList<ControllableOutput> Outputs,
    IReadOnlyDictionary<string, string> State)
{
    /// <summary>
    /// Copies the endpoint and output lists and flattens State to plain strings, so later changes
    /// to the device do not show through the snapshot.
    /// </summary>
    internal static DeviceSnapshot Of(ZigbeeDevice d) => new(
        d.Eui64, d.NodeId, d.Manufacturer, d.Model, d.SWBuild, d.PowerSource,
        d.JoinedAt, d.LastSeen, d.LastLqi,
        d.Endpoints.ToArray(), d.ControllableOutputs.ToArray(),
        d.State.ToDictionary(kv => kv.Key, kv => kv.Value.Value));
}
