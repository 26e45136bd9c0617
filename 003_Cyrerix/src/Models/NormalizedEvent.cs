namespace Cyrerix.Models;

/// <summary>
/// One incoming event in the common shape all sources are mapped into, with optional GPS, numeric
/// reading, SIA/Contact ID fields and enrichment links.
/// </summary>
public class NormalizedEvent
{
    public int Id { get; set; }
    /// <summary>
    /// Generated per instance, so an event gets a fresh EventId unless the mapper sets one.
    /// </summary>
    public Guid EventId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Time the source says the event happened; ReceivedAt below is when it arrived here,
    /// defaulting to UTC now.
    /// </summary>
    public DateTime Timestamp { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    public string SourceName { get; set; } = null!;

    /// <summary>Domain bucket: Security | Environment | Equipment | Camera | Internet | Ports | Network | System | Unknown.</summary>
    public string Domain { get; set; } = "Unknown";

    /// <summary>Functional category within domain (e.g. "Motion", "Door", "Network"). Free-text; source-specific.</summary>
    public string Category { get; set; } = "Unknown";

    /// <summary>Full event type (e.g. "Alarm", "Tamper", "Fire", "Duress", "TestReport", "MotionDetected").</summary>
    public string EventType { get; set; } = "UnknownEvent";

    /// <summary>
    /// Status and Info are the defaults, so an unmapped event still has valid enum values.
    /// </summary>
    public EventNature Nature { get; set; } = EventNature.Status;
    public EventSeverity Severity { get; set; } = EventSeverity.Info;

    /// <summary>
    /// Free-text zone label; ZoneNumber holds the numeric zone when the source gives one.
    /// </summary>
    public string? Zone { get; set; }

    public string? DeviceId { get; set; }

    /// <summary>Transport protocol label; empty when not known.</summary>
    public string Protocol { get; set; } = "";

    /// <summary>
    /// The source payload as received, kept for tracing the mapping; null when not stored.
    /// </summary>
    public string? RawPayload { get; set; }

    /// <summary>
    /// Mapping version stamped on the event, defaulting to "1.0.0".
    /// </summary>
    public string MappingVersion { get; set; } = "1.0.0";

    // GPS
    public string? SiteName { get; set; }

    /// <summary>FK to Site. NULL when no location data is present.</summary>
    public int? SiteId { get; set; }

    /// <summary>
    /// Both null when the event carries no position.
    /// </summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    // Numeric reading
    public double? NumericValue { get; set; }
    /// <summary>
    /// Unit for NumericValue; may be null even when a value is present.
    /// </summary>
    public string? NumericUnit { get; set; }

    /// <summary>Threshold value the source reported along with the reading, when it signalled one.</summary>
    public double? LimitValue { get; set; }

    /// <summary>Which way the reading is past its <see cref="LimitValue"/>; null when the source reported no limit.</summary>
    public string? LimitDirection { get; set; }

    // SIA fields
    public string? SiaCode { get; set; }
    /// <summary>
    /// Numeric Contact ID event code, alongside the textual SiaCode.
    /// </summary>
    public int? ContactIdCode { get; set; }
    public string? AlarmQualifier { get; set; }   // SIA qualifier char: E=trigger, R=restore, T=test, X=cancel

    // Partition and zone within a panel.
    public int? Partition { get; set; }
    public int? ZoneNumber { get; set; }

    // Panel account
    public int? PanelId { get; set; }

    /// <summary>
    /// Set by mapping when the source marks the alarm as verified; false otherwise.
    /// </summary>
    public bool IsVerifiedAlarm { get; set; }

    /// <summary>
    /// Owning tenant; every query on events should filter by it.
    /// </summary>
    public int TenantId { get; set; }

    // Subject IDs populated by enrichment. Null means not enriched.
    public int? SensorId { get; set; }

    /// <summary>
    /// Set by enrichment when the event is attributed to a person; null means none.
    /// </summary>
    public int? PersonId { get; set; }

    // Type-specific record IDs: which table holds this event's payload.
    public int? SensorReadingId { get; set; }

    /// <summary>
    /// At most one of these payload IDs is expected to point at the event's typed record.
    /// </summary>
    public int? CameraImageId { get; set; }

    public int? CameraClipId { get; set; }

    public int? PersonEventId { get; set; }

    // Navigation properties for the enriched subjects (not persisted).
    /// <summary>The sensor this event was attributed to, or null when there is none.</summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Sensor? Sensor { get; set; }

    /// <summary>
    /// Loaded alongside the event in memory only; not stored with it.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public Person? Person { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public AlarmPanel? Panel { get; set; }
}
