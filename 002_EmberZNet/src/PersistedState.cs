/*
 * Plain data classes describe the saved network state: the network key, PAN and channel settings,
 * the known devices with their attribute values and controllable outputs, and the groups. Every
 * collection starts empty rather than null, except Endpoints on a device.
 */
namespace EmberZNet;

/// <summary>Network state persisted between runs.</summary>
internal sealed class PersistedState
{
    /// <summary>
    /// Holds the network key as Base64 text, and the property itself neither encodes it nor checks
    /// its length.
    /// </summary>
    public string? NetworkKeyB64 { get; set; }
    public ushort PanId { get; set; }
    public byte RadioChannel { get; set; }
    public string? ExtendedPanIdB64 { get; set; }
    public List<PersistedDevice> Devices { get; set; } = new();
    public List<PersistedGroup> Groups { get; set; } = new();
}

/// <summary>A device known to the network.</summary>
internal sealed class PersistedDevice
{
    public ulong Eui64 { get; set; }
    public ushort NodeId { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? DateCode { get; set; }
    public string? SWBuild { get; set; }
    public DateTimeOffset JoinedAt { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string? PowerSource { get; set; }
    public List<EndpointInfo>? Endpoints { get; set; }
    /// <summary>
    /// The string keys are chosen by whatever code fills this dictionary, and each value records
    /// the cluster, attribute and time of its last update.
    /// </summary>
    public Dictionary<string, PersistedStateValue> State { get; set; } = new();
    public List<PersistedControllableOutput> ControllableOutputs { get; set; } = new();
    public List<ushort> GroupMemberships { get; set; } = new();
}

/// <summary>Last known value of a device attribute.</summary>
internal sealed class PersistedStateValue
{
    public ushort ClusterId { get; set; }
    public ushort AttributeId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Stored as text whatever the attribute's type, and empty by default.
    /// </summary>
    public string Value { get; set; } = "";
}

/// <summary>An output of a device that can be controlled.</summary>
internal sealed class PersistedControllableOutput
{
    public byte EndpointId { get; set; }
    public ushort ClusterId { get; set; }
    public OutputType Type { get; set; }
    public OutputCapabilities Capabilities { get; set; }
}

/// <summary>A group of device endpoints.</summary>
internal sealed class PersistedGroup
{
    public ushort Id { get; set; }
    public string Name { get; set; } = "";
    public List<PersistedGroupMember> Members { get; set; } = new();
}

/// <summary>A member endpoint of a group.</summary>
internal sealed class PersistedGroupMember
{
    public byte Endpoint { get; set; }
    /// <summary>
    /// Stored as a string, while PersistedDevice.Eui64 is a ulong, so matching a member to its
    /// device needs a conversion.
    /// </summary>
    public string Eui64 { get; set; } = "";
}
