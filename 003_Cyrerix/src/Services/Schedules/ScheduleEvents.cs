using Cyrerix.Models;

namespace Cyrerix.Services.Schedules;

/// <summary>
/// A schedule edge as an automation event, so an Automation rule can react to a window starting or ending.
/// </summary>
public static class ScheduleEvents
{
    /// <summary>The edges, as the event types a rule filters on.</summary>
    public const string Started = "ScheduleStarted";
    public const string Ended = "ScheduleEnded";

    /// <summary>
    /// Any edge other than Start is reported as an end.
    /// </summary>
    public static string EventType(ScheduleEdge edge) => edge == ScheduleEdge.Start ? Started : Ended;

    /// <summary>
    /// The positional arguments must follow the context's parameter order; the schedule's name, the
    /// edge instant, the rule's tenant and site, the schedule id and the edge are the only data an
    /// edge carries.
    /// </summary>
    public static EvaluationContext ContextFor(CompiledRule rule, CompiledSchedule schedule, ScheduleTransition edge) =>
        new(
            SensorType.Unknown,
            null,
            schedule.Name,
            "",
            edge.AtUtc,
            rule.TenantId,
            rule.SiteId,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            "Automation",
            EventNature.OpenClose,
            EventType(edge.Edge),
            null,
            EventSeverity.Low,
            null,
            null,
            EvaluationKind.ScheduleEdge,
            null,
            false,
            null,
            null,
            null,
            schedule.Id,
            edge.Edge,
            null);
}
