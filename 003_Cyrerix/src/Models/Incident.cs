namespace Cyrerix.Models;

/// <summary>
/// One auto-created incident: a rule that fired, the sensor and site it fired on, the trigger value, and — when the source is a person's device — the person
/// and their latest location.
/// </summary>
public class Incident
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    /// <summary>
    /// Not nullable, unlike SiteId and SensorId, so an incident always records a rule id, even when
    /// Rule itself loads as null.
    /// </summary>
    public int RuleId { get; set; }
    /// <summary>The rule that fired, for rendering its name; null if the rule was since removed.</summary>
    public Rule? Rule { get; set; }
    /// <summary>
    /// Kept apart from Rule so the name can still be shown after the rule is removed and Rule loads
    /// as null.
    /// </summary>
    public string RuleName { get; set; } = string.Empty;
    /// <summary>Site of the firing, or null when the rule is tenant-wide or the sensor has no site link.</summary>
    public int? SiteId { get; set; }
    public Site? Site { get; set; }
    /// <summary>Sensor that the rule fired on, or null when the sensor was removed since.</summary>
    public int? SensorId { get; set; }
    public Sensor? Sensor { get; set; }
    /// <summary>
    /// A copy of the name, so an incident whose sensor was removed still shows what fired.
    /// </summary>
    public string SensorName { get; set; } = string.Empty;
    /// <summary>The person when the source is a person's personal device or a named id tag, or null otherwise.</summary>
    public int? PersonId { get; set; }
    public Person? Person { get; set; }
    /// <summary>
    /// Kept alongside PersonId so the name can be shown without loading Person.
    /// </summary>
    public string? PersonName { get; set; }
    /// <summary>The person's latest map position when this incident opened, or null without one.</summary>
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    /// <summary>
    /// The rendered title template, or null when the rule sets none (the rule name shows instead).
    /// </summary>
    public string? Title { get; set; }
    public string EventDomain { get; set; } = string.Empty;
    /// <summary>JSON array of the raw event ids that contributed to this incident.</summary>
    public string SourceIdsJson { get; set; }
    /// <summary>Total events that rolled up into this incident.</summary>
    public int EventCount { get; set; } = 1;
    /// <summary>Distinct sources among the events that rolled up into this incident.</summary>
    public int DistinctSourceCount { get; set; } = 1;
    /// <summary>The measured value at the time the rule first crossed its threshold; null for content rules.</summary>
    public double? TriggerValue { get; set; }
    /// <summary>The measurement kind's symbol (°C, mm) for rendering the value; empty without a trigger value.</summary>
    public string TriggerUnit { get; set; } = string.Empty;
    /// <summary>When the rule's threshold was first crossed — the incident's anchor for history searches.</summary>
    public DateTime TriggeredAt { get; set; } = DateTime.UtcNow;
    /// <summary>When the most recent source event arrived; drives the inbox's most-recent-first ordering.</summary>
    public DateTime LastEventAt { get; set; } = DateTime.UtcNow;
    /// <summary>True once an operator has opened the incident.</summary>
    public bool IsRead { get; set; }
    /// <summary>
    /// Severity and status take the enum's zero member until they are set.
    /// </summary>
    public IncidentSeverity Severity { get; set; }
    public IncidentStatus Status { get; set; }
    /// <summary>How much the incident deserves the operators' attention.</summary>
    public IncidentConfidence Confidence { get; set; }
    /// <summary>Set by Resolve; null while the incident is open.</summary>
    public DateTime? ResolvedAt { get; set; }
    /// <summary>
    /// Filled in together with ResolvedAt; null while the incident is open.
    /// </summary>
    public string? ResolvedBy { get; set; }
    /// <summary>External case reference, or null when there is none.</summary>
    public string? ExternalReference { get; set; }
}

/// <summary>One note on an incident, optionally pinned to an event or replying to another note.</summary>
public class IncidentNote
{
    public int Id { get; set; }
    /// <summary>Incident id for a deviation comment, person incident id for a coverage note, or 0 for a tenant-wide note.</summary>
    public int IncidentId { get; set; }
    /// <summary>True when IncidentId names a person incident rather than a deviation incident — the two ids come from different tables
    /// and must not be conflated.</summary>
    public bool IsPersonIncident { get; set; }
    public IncidentNoteType NoteType { get; set; }
    /// <summary>The event's id for a note pinned to one event; null otherwise.</summary>
    public int? EventId { get; set; }
    /// <summary>The note this one replies to; null for a top-level note.</summary>
    public int? ParentNoteId { get; set; }
    /// <summary>
    /// Author id and name are stored as plain copies, so a note keeps showing its author as written
    /// at the time.
    /// </summary>
    public string AuthorId { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    /// <summary>
    /// Set from the UTC clock when the note is built, so notes and replies in a thread sort by
    /// creation time.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
