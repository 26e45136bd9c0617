using Cyrerix.Models;

namespace Cyrerix.Services;

/// Plain-language form copy for each trigger kind: label, icon, description,
/// heading, and the help texts shown for empty conditions and the else branch.
public static class TriggerKindInfo
{
    /// Every kind in the order the picker shows them. `Any` is left out: it
    /// is not offered to operators and exists only so rules saved by an
    /// earlier version still open and run.
    public static IReadOnlyList<Info> Choices { get; } =
    [
        new(
            TriggerKind.Sensor,
            "Sensor event",
            "bi-cpu",
            "Starts when a sensor reports something.",
            "a sensor reports…",
            "No extra conditions: the rule fires on every matching event.",
            "Runs when a matching event arrives but the conditions above are not all true."),

        new(
            TriggerKind.Person,
            "Person event",
            "bi-person",
            "Starts when a person's tracker reports something.",
            "a person reports…",
            "No extra conditions: the rule fires on every matching event.",
            "Runs when a matching event arrives but the conditions above are not all true."),

        new(
            TriggerKind.Panel,
            "Alarm panel event",
            "bi-shield",
            "Starts when an alarm panel reports something.",
            "an alarm panel reports…",
            "No extra conditions: the rule fires on every matching event.",
            "Runs when a matching event arrives but the conditions above are not all true."),

        new(
            TriggerKind.Schedule,
            "Schedule change",
            "bi-calendar2-week",
            "Starts when a schedule becomes active or inactive.",
            "a schedule becomes active or inactive…",
            "No extra conditions: the rule fires every time the schedule changes.",
            "Runs when the schedule changes but the conditions above are not all true."),

        new(
            TriggerKind.Arming,
            "Arming change",
            "bi-shield-check",
            "Starts when an arming profile is armed, disarmed, or cannot be armed because a sensor is open.",
            "an arming profile changes…",
            "No extra conditions: the rule fires on every matching change.",
            "Runs when an arming change matches but the conditions above are not all true."),

        new(
            TriggerKind.Condition,
            "Condition holds",
            "bi-hourglass-split",
            "Starts when a state has lasted, such as a sensor offline for 10 minutes. Add the state under If.",
            "a condition holds…",
            "Add the state to watch, for example “sensor offline for 10 minutes”: without one the rule has nothing to check.",
            "Runs when the conditions above are checked and are not all true.")
    ];

    /// For a rule saved by an earlier version with the old "Any event" kind,
    /// which listened to every source rather than one named kind.
    public static Info LegacyAny { get; } = new(
        TriggerKind.Any,
        "Any event",
        "bi-lightning-charge",
        "Listens to every event, or to several kinds at once. Choose a type to narrow it.",
        "an event arrives…",
        "No extra conditions: the rule fires on every matching event.",
        "Runs when a matching event arrives but the conditions above are not all true.");

    /// <summary>
    /// Choices.First throws InvalidOperationException for a kind that has no entry, so every new
    /// TriggerKind other than Any needs a row in Choices.
    /// </summary>
    public static Info For(TriggerKind kind)
        => kind == TriggerKind.Any
            ? LegacyAny
            : Choices.First(c => c.Kind == kind);

    /// <summary>
    /// EmptyIf is the help text shown when a rule has no conditions. ElseHelp describes when the
    /// else branch runs.
    /// </summary>
    public sealed record Info(
        TriggerKind Kind,
        string Label,
        string Icon,
        string Description,
        string Heading,
        string EmptyIf,
        string ElseHelp);
}
