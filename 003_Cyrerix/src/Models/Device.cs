namespace Cyrerix.Models;

/// <summary>
/// A radio device the system knows, shared by all the sensors that device exposes.
/// </summary>
public class Device
{
    /// <summary>
    /// One device can back several sensors; DeviceCommand refers to it by DeviceId.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// The protocol device identity — Blue Iris device guid, Z-Wave node, Hue uniqueid, MQTT base topic.
    /// </summary>
    public string Address { get; set; } = "";

    /// <summary>Operator-chosen label.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Every device belongs to one tenant; SiteId and CoordinatorId are optional within it.
    /// </summary>
    public int TenantId { get; set; }

    /// <summary>NULL until a site it should be used for is named.</summary>
    public int? SiteId { get; set; }

    /// <summary>
    /// Null when no coordinator is recorded for the device.
    /// </summary>
    public int? CoordinatorId { get; set; }

    public DeviceProtocol Protocol { get; set; }

    /// <summary>Vendor, where the inventory knows it.</summary>
    public string? Manufacturer { get; set; }

    /// <summary>Product description.</summary>
    public string? Model { get; set; }

    /// <summary>The firmware version the device reported when last observed.</summary>
    public string? Firmware { get; set; }

    /// <summary>How the device is powered.</summary>
    public string? PowerSource { get; set; }

    /// <summary>0–100. NULL on mains-powered devices.</summary>
    public double? Battery { get; set; }

    /// <summary>The device's reported link quality, where the protocol has one.</summary>
    public int? LinkQuality { get; set; }

    /// <summary>
    /// New devices start active.
    /// </summary>
    public DeviceStatus Status { get; set; } = DeviceStatus.Active;

    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// Set in UTC when the object is built; rows loaded from the database overwrite it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>The device's interview results as JSON, null until an interview has run.</summary>
    public string? InterviewJson { get; set; }
}
