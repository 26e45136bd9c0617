using Cyrerix.Models;

namespace Cyrerix.Services.Arming;

/// <summary>
/// The vocabulary of the events arming writes into the pipe, built in one place.
/// </summary>
public static class ArmingEvents
{
    /// <summary>
    /// The evaluation context for an arming change: a refused arm is an event with
    /// warning severity, an arm or disarm is a transition with informational severity.
    /// </summary>
    public static EvaluationContext ContextFor(ArmingChange change) => new(
        SensorType.Other,
        Severity: null,
        Area: change.ProfileName,
        Device: "",
        UtcNow: change.At,
        TenantId: change.TenantId,
        SiteId: change.SiteId,
        Kind: EvaluationKind.Arming,
        NormalizedEventId: change.NormalizedEventId > 0 ? change.NormalizedEventId : null,
        CausedByRuleId: change.CausedByRuleId,
        OriginProfileId: change.ProfileId,
        Source: "Automation",
        Nature: change.EventType == "ArmRefused" ? EventNature.Event : EventNature.Transition,
        EventType: change.EventType,
        Category: "Arming",
        NotificationSeverity: change.EventType == "ArmRefused"
            ? EventSeverity.Warning : EventSeverity.Info);
}
