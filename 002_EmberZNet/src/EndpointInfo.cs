namespace EmberZNet;

/// <summary>
/// One endpoint of an interviewed device's simple descriptor: profile +
/// device IDs plus its input (server) and output (client) cluster lists.
/// </summary>
public record EndpointInfo(
    byte Endpoint,
    ushort ProfileId,
    ushort DeviceId,
    ushort[] InClusters,
    ushort[] OutClusters);
