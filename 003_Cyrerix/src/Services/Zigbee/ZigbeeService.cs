/*
 * Immutable records that bundle a coordinator with its runtime and device count, and a feature
 * with a sensor type and name.
 */
using Cyrerix.Models;

namespace Cyrerix.Services.Zigbee;

public sealed record CoordinatorView(Coordinator Coordinator, CoordinatorRuntime Runtime, int DeviceCount);
public sealed record AdoptFeature(ZigbeeFeature Feature, SensorType Type, string Name);
