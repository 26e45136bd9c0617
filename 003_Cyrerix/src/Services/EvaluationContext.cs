using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Context passed to ConditionEvaluator when evaluating a rule's conditions.
/// </summary>
public record EvaluationContext(
    // --- Threshold rule fields (sensor-target mode) ---

    SensorType  SensorType,
    // Null for events that carry no reading value.
    double?     Value,
    string      SensorName,
    string      Unit,
    DateTime    UtcNow,
    int         TenantId,
    int?        SiteId = null,
    int?        SensorId = null,

    // --- Verification context ---

    int?    PersonId = null,
    string? PersonName = null,

    // --- Location-filter context ---

    double? Latitude = null,
    double? Longitude = null,

    // --- Shared chain fields ---

    // The rule being evaluated.
    int?    RuleId = null,

    // Panel identity behind the event.
    int?    PanelId = null,

    string? EventDomain = null,

    EventNature? Nature = null,

    string? EventType = null,
    string? Category = null,

    EventSeverity? EventSeverity = null,

    int?    NormalizedEventId = null,

    int?    ReadingId = null,

    // What triggered this evaluation. Defaults to SensorReading.
    EvaluationKind Kind = EvaluationKind.SensorReading,

    // --- Optional: zone number ---
    int? ZoneNumber = null,

    // --- Optional: verified alarm signal (false for normal evaluations) ---
    bool IsVerifiedAlarm = false,

    // Optional. Name of the rule this evaluation originates from.
    string? RuleName = null,

    // The rule ID that produced this event. Null for non-rule events.
    int? CausedByRuleId = null,

    // --- Image detections ---

    IReadOnlyList<DetectedObject>? Detections = null,

    // Schedule that produced this evaluation.
    int? ScheduleId = null,

    // Edge type for schedule edge evaluations.
    ScheduleEdge? Edge = null,

    // Schedule profile whose edge produced this evaluation.
    int? ProfileId = null)
{
    /// <summary>
    /// True for timer ticks and schedule edges, i.e. evaluations not caused by a reading or event.
    /// A plain SensorReading (the default Kind) is never a tick. For tick evaluations the reading
    /// fields such as Value and SensorId may carry nothing, so tick-sensitive checks should branch
    /// on this rather than on Kind directly, keeping the two timer kinds together.
    /// </summary>
    public bool IsTick => Kind is EvaluationKind.Tick or EvaluationKind.ScheduleEdge;

    /// <summary>False when the event has no sensor behind it (its type is Unknown).</summary>
    public bool HasSensorType => SensorType != SensorType.Unknown;
}
