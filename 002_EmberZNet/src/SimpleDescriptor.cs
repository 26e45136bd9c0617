/*
 * Holds one endpoint's profile and device IDs with its input and output cluster lists, which
 * default to empty.
 */
namespace EmberZNet;

/// <summary>Simple descriptor of an application endpoint.</summary>
public class SimpleDescriptor
{
    public byte Endpoint { get; init; }
    public ushort ProfileId { get; init; }
    public ushort DeviceId { get; init; }
    public ushort[] InClusters { get; init; } = Array.Empty<ushort>();
    public ushort[] OutClusters { get; init; } = Array.Empty<ushort>();
}
