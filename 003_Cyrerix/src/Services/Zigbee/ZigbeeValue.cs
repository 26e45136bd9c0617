using Cyrerix.Services.Devices;

namespace Cyrerix.Services.Zigbee;

/// <summary>What a ZigBee report said: a number to classify, or a commanded device's state to mirror.</summary>
public abstract record ZigbeeValue
{
    /// <summary>
    /// EventCode is optional and null for plain numeric reports.
    /// </summary>
    public sealed record Reading(double Value, string? EventCode = null) : ZigbeeValue;

    /// <summary>
    /// Carries a state to mirror, not a value to classify.
    /// </summary>
    public sealed record State(OutputStateReport Report) : ZigbeeValue;
}
