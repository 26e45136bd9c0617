namespace Cyrerix.Services.Zigbee;

/// <summary>The formed Zigbee network's <c>(PanId, Channel, CoordinatorEui64)</c> triple.</summary>
public sealed record ZigbeeNetworkInfo(ushort PanId, byte Channel, string CoordinatorEui64);
