using Cyrerix.Models;

namespace Cyrerix.Services.Zigbee;

/// <summary>
/// One datapoint of a device, as suggested to the user. <see cref="Type"/> is the plausible
/// interpretation of the reading, <see cref="Alternatives"/> the types it may be changed to, and
/// <see cref="Output"/> an optional output the feature can drive.
/// </summary>
public sealed record FeatureSuggestion(
    ZigbeeFeature Feature,
    SensorType Type,
    string Name,
    IReadOnlyList<SensorType> Alternatives,
    OutputSpec? Output = null);
