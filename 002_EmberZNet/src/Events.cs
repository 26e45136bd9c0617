namespace EmberZNet;

/// <summary>
/// A device reported a value on a cluster: an attribute read-back or report,
/// a cluster-specific command, or (for the IAS Zone cluster 0x0500) a pushed
/// Zone Status Change.
/// </summary>
public class DeviceReportEventArgs : EventArgs
{
    /// <summary>
    /// IEEE address of the reporting device, supplied by the caller of the decoder rather than read
    /// from the message.
    /// </summary>
    public ulong Eui64 { get; init; }
    /// <summary>
    /// Network short address taken from the message sender.
    /// </summary>
    public ushort NodeId { get; init; }
    public byte Endpoint { get; init; }
    public ushort ClusterId { get; init; }
    public DeviceReportKind Kind { get; init; }

    // Attribute-origin reports (Kind = Attribute | ZoneStatusChange):
    public ushort AttributeId { get; init; }
    public byte DataType { get; init; }
    /// <summary>
    /// Boxed decoded value; null for command reports, and a ushort bitmap for zone status changes.
    /// </summary>
    public object Raw { get; init; }

    // Command-origin reports (Kind = Command):
    public byte CommandId { get; init; }
    /// <summary>
    /// Never null: the decoder substitutes an empty array when no payload is given.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();

    /// <summary>Human-readable rendering of the value or command.</summary>
    public string Formatted { get; init; } = "";
    public byte Lqi { get; init; }
    /// <summary>
    /// One timestamp passed in per inbound message, so every report from one message shares it.
    /// </summary>
    public DateTimeOffset ReceivedAt { get; init; }
}

/// <summary>Discovery finished and the device's state was seeded.</summary>
public class DeviceInterviewedEventArgs : EventArgs
{
    public ulong Eui64 { get; init; }
    public ushort NodeId { get; init; }
    public string Manufacturer { get; init; }
    public string Model { get; init; }
    public IReadOnlyList<EndpointInfo> Endpoints { get; init; } = Array.Empty<EndpointInfo>();
    public IReadOnlyList<ControllableOutput> Outputs { get; init; } = Array.Empty<ControllableOutput>();
}

/// <summary>A device left the network, or joined but abandoned its interview.</summary>
public class DeviceLeftEventArgs : EventArgs
{
    /// <summary>
    /// Stable IEEE address; the node ID can change if the device rejoins.
    /// </summary>
    public ulong Eui64 { get; init; }
    public ushort NodeId { get; init; }
    /// <summary>False when only the in-memory device record was dropped.</summary>
    public bool Removed { get; init; }
}
