namespace EmberZNet;

/// <summary>Data of an incomingMessageHandler callback.</summary>
public class IncomingMessageEventArgs : EventArgs
{
    public EmberIncomingMessageType Type { get; init; }
    public ushort ProfileId { get; init; }
    public ushort ClusterId { get; init; }
    public byte SourceEndpoint { get; init; }
    public byte DestEndpoint { get; init; }
    public ushort Sender { get; init; }
    /// <summary>
    /// Payload defaults to an empty array, never null.
    /// </summary>
    public byte[] Payload { get; init; } = Array.Empty<byte>();
    public sbyte Rssi { get; init; }
    public byte Lqi { get; init; }
}

/// <summary>Data of a device join callback.</summary>
public class DeviceJoinedEventArgs : EventArgs
{
    public bool IsJoining { get; init; }
    public ulong Eui64 { get; init; }
    public ushort NodeId { get; init; }
    /// <summary>
    /// Holds the decision byte for trust-center joins and 0 for child joins.
    /// </summary>
    public byte DecisionOrStatus { get; init; }
}

/// <summary>Data of a stackStatusHandler callback.</summary>
public class StackStatusEventArgs : EventArgs
{
    public EmberStatus Status { get; init; }
}

/// <summary>Data of an energy scan result for one channel.</summary>
public class EnergyScanResultEventArgs : EventArgs
{
    public byte Channel { get; init; }
    /// <summary>
    /// Signed dBm value.
    /// </summary>
    public sbyte MaxRssiValue { get; init; }
}
