using System.Collections.Concurrent;

namespace EmberZNet;

/// <summary>Inferred output capabilities of a device (On/Off, Level, Setpoint, etc.).</summary>
[Flags]
public enum OutputCapabilities : uint
{
    None = 0,
    On = 1u << 0,
    Off = 1u << 1,
    Toggle = 1u << 2,
    Pulse = 1u << 3,
    Level = 1u << 4,
    LevelWithOnOff = 1u << 5,
    ColorTemp = 1u << 6,
    HueSaturation = 1u << 7,
    Open = 1u << 8,
    Close = 1u << 9,
    Stop = 1u << 10,
    GoToPosition = 1u << 11,
    Lock = 1u << 12,
    Unlock = 1u << 13,
    Warning = 1u << 14,
    Setpoint = 1u << 15,
}

/// <summary>Type bucket for a controllable output, used to pick the right command ids.</summary>
public enum OutputType
{
    OnOff,
    Level,
    ColorTemperature,
    ColorRgb,
    WindowCovering,
    Lock,
    Thermostat,
    IasWarning,
}

/// <summary>Zigbee device record accumulated from announce / attribute / IAS reports, with helpers for controllable outputs.</summary>
public class ZigbeeDevice
{
    public ushort NodeId { get; set; }
    public ulong Eui64 { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? DateCode { get; set; }
    public string? SWBuild { get; set; }
    public DateTimeOffset JoinedAt { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public sbyte LastRssi { get; set; }
    public byte LastLqi { get; set; }
    public List<ControllableOutput> ControllableOutputs { get; set; } = [];
    public List<EndpointInfo> Endpoints { get; set; } = [];
    public HashSet<ushort> GroupMemberships { get; set; } = [];
    /// <summary>
    /// A concurrent map, so state can be updated while other threads read it.
    /// </summary>
    public ConcurrentDictionary<string, DeviceStateValue> State { get; } = new();
    public string? PowerSource { get; set; }

    public string Identity =>
        Manufacturer is null && Model is null
            ? "unknown"
            : $"{Manufacturer ?? "?"} {Model ?? "?"}".Trim();
}

/// <summary>A formatted device attribute value tagged with its source cluster/attribute and update time.</summary>
public class DeviceStateValue
{
    /// <summary>
    /// Raw keeps the parsed value; Value is its formatted display text.
    /// </summary>
    public object? Raw { get; init; }
    public string Value { get; init; } = "";
    public ushort ClusterId { get; init; }
    public ushort AttributeId { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    public override string ToString() => Value;
}
