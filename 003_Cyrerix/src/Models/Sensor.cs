namespace Cyrerix.Models;

public partial class Sensor
{
    // Shared identity — the fields every sensor has regardless of protocol:
    // what it is, whether it's alarming, and the bookkeeping around it.
    public int Id { get; set; }

    /// <summary>
    /// Minted fresh per instance, so every new sensor gets a distinct token without the caller
    /// setting one.
    /// </summary>
    public Guid Token { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public SensorType Type { get; set; }

    /// <summary>
    /// Null while the sensor has reported no value; FormatValue receives it as it stands.
    /// </summary>
    public double? CurrentValue { get; set; }

    public string Unit { get; set; } = string.Empty;

    /// <summary>
    /// Starts Offline, so a sensor counts as down until something sets its status.
    /// </summary>
    public SensorStatus Status { get; set; } = SensorStatus.Offline;

    /// <summary>
    /// Defaults to creation time, so a sensor that never reports starts its offline clock from when
    /// it was added.
    /// </summary>
    public DateTime LastSeen { get; set; } = DateTime.UtcNow;

    // Expected-uptime alerting. MonitorUptime turns the alert on; the threshold
    // is the longest a sensor may stay offline before an AlertRule event fires
    // — configured per sensor, not per rule.
    public bool MonitorUptime { get; set; }

    /// <summary>
    /// Minutes; the offline limit used only when MonitorUptime is on.
    /// </summary>
    public int? UptimeThresholdMinutes { get; set; }

    // High/low alert limits. Crossing HighLimit or LowLimit raises an
    // alert; LimitHysteresis widens the clear when coming back inside the band.
    // All three null means no limits configured — the gauge shows without a
    // limit-coloured track.
    public double? HighLimit { get; set; }

    public double? LowLimit { get; set; }

    public double? LimitHysteresis { get; set; }

    /// <summary>True when a high or a low limit is set.</summary>
    public bool HasLimits => HighLimit != null || LowLimit != null;

    public ICollection<SensorReading> Readings { get; set; } = [];

    // The count is shown with its units: a live value is "3.62 °C",
    // "72.0 %RH"; a BMS mirror's is "3 active", "2 offline". Alerting and
    // display share the predicate so they cannot drift apart — see
    // SensorMeta.IsMeasuring.
    public string FormatValue() => SensorMeta.FormatValue(Type, CurrentValue, Unit, SensorMeta.IsMeasuring(Type, HasLimits));

    // External edge device. The streaming fields below are RTSP-only.
    public string? RtspUrl { get; set; }

    public int? SnapshotIntervalSeconds { get; set; }

    // Archive cadence for thumbnails. Null = archive at the live rate. Must be
    // at least SnapshotIntervalSeconds, or there are frames to archive that
    // never get captured.
    public int? SnapshotArchiveIntervalSeconds { get; set; }

    /// <summary>
    /// Holds a hash, never the edge device's secret itself.
    /// </summary>
    public string? EdgeSecretHash { get; set; }

    // Location: the site this sensor is physically installed at.
    public int? SiteId { get; set; }

    public Site? Site { get; set; }

    // The person this sensor is directed at, if any. Null while it faces no one.
    public int? PersonId { get; set; }

    public Person? Person { get; set; }

    /// <summary>
    /// A bare id with no navigation property beside it.
    /// </summary>
    public int? ZoneId { get; set; }

    // Shelly Plus H&T derivation (see SensorMeta.Derive). DeviceId groups the three
    // sensors of one device; Feature is "temperature" | "humidity" | "battery".
    public int? DeviceId { get; set; }

    public string? Feature { get; set; }

    // Declared Shelly outputs (switch:0, cover:0…). Null on sensors without — and on those
    // whose device hasn't reported; SensorMeta.Outputs.For reads null as an empty registry.
    public string? OutputJson { get; set; }

    // Intrinsic motion/presence configuration (Feature "detection"). Device-governed:
    // a pushed config is a request, the device clamps it and reports back.
    public string? DetectionJson { get; set; }

    // Multi-axis state behind the one CurrentValue the sensor's Type promises (see
    // SensorMeta.Derive). Null on sensors without.
    public string? StateJson { get; set; }

    // Stamped alongside StateJson; doubles as the detail view's history cursor.
    public DateTime? StateUpdatedAt { get; set; }
}
