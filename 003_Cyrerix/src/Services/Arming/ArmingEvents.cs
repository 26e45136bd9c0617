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
        SensorType.Unknown,
        Value: null,
        SensorName: change.ProfileName,
        Unit: "",
        UtcNow: change.At,
        TenantId: change.TenantId,
        SiteId: change.SiteId,
        Kind: EvaluationKind.Arming,
        NormalizedEventId: change.NormalizedEventId > 0 ? change.NormalizedEventId : null,
        CausedByRuleId: change.CausedByRuleId,
        ProfileId: change.ProfileId,
        EventDomain: "Automation",
        Nature: change.EventType == "ArmRefused" ? EventNature.Alarm : EventNature.OpenClose,
        EventType: change.EventType,
        Category: "Arming",
        EventSeverity: change.EventType == "ArmRefused"
            ? EventSeverity.Medium : EventSeverity.Info);
}
