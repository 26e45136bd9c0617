using System.Text.Json.Serialization;
using Cyrerix.Services;

namespace Cyrerix.Models;

public sealed class TriggerScope
{
    // The condition gate. On for the Condition kind and off for a source-driven rule.
    public bool WhenConditionHolds { get; set; }

    /// <summary>
    /// Derived, and left out of the JSON so it never goes into the stored scope.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>
        !WhenConditionHolds &&
        !HasFilters;

    /// <summary>
    /// Every filter list must be listed here; leaving one out would make a scope narrowed only by
    /// it look empty and match everything.
    /// </summary>
    private bool HasFilters =>
        Sources.Count > 0 ||
        SensorCategories.Count > 0 ||
        SensorTypes.Count > 0 ||
        SensorIds.Count > 0 ||
        PersonIds.Count > 0 ||
        PanelIds.Count > 0 ||
        ZoneNumbers.Count > 0 ||
        Natures.Count > 0 ||
        EventTypes.Count > 0 ||
        ScheduleIds.Count > 0 ||
        ScheduleEdges.Count > 0 ||
        ProfileIds.Count > 0;

    // What the re-entry guard and the rule counter compare on. The condition gate has to
    // join the source-driven halves here, or a schedule rule with the condition on and an
    // event rule with it off would share the same scope key while meaning different things.
    [JsonIgnore]
    public TriggerKind Kind {
        get {
            // Order matters: Schedule beats Arming, and both beat the condition gate, because
            // those sources decide how Matches evaluates.
            if (IsScheduleTrigger) return TriggerKind.Schedule;
            if (IsArmingTrigger) return TriggerKind.Arming;
            if (WhenConditionHolds) return TriggerKind.Condition;
            // Several sources, or none, read as Any.
            return Sources.Count == 1
                ? Sources[0] switch {
                    TriggerSource.Sensor => TriggerKind.Sensor,
                    TriggerSource.Person => TriggerKind.Person,
                    TriggerSource.Panel => TriggerKind.Panel,
                    _ => TriggerKind.Any,
                }
                : TriggerKind.Any;
        }
    }

    // Turning a rule into something else. The filters that fit nothing in the new shape
    // go with it, so switching kind doesn't carry a half-finished rule around.
    public void SetKind(TriggerKind kind) {
        // Re-selecting the current kind is a no-op, so the filters stay put.
        if (Kind == kind) return;

        // Condition keeps sensor and person filters but no panel or zone ones.
        var keepsSensor = kind == TriggerKind.Sensor || kind == TriggerKind.Condition;
        var keepsPerson = kind == TriggerKind.Person || kind == TriggerKind.Condition;
        var keepsPanel  = kind == TriggerKind.Panel;
        // A transition trigger, not a description of the world: leaving the kind drops
        // its event types along with its sources.
        var keepsEvents = kind == TriggerKind.Panel ||
                          kind == TriggerKind.Arming ||
                          kind == TriggerKind.Condition;

        // Sources are always rebuilt below, and schedule and profile material never outlives a
        // kind change.
        Sources.Clear();
        ScheduleIds.Clear();
        ScheduleEdges.Clear();
        ProfileIds.Clear();

        // The two keyspaces don't cross: alarm event types are PascalCase ("EnteredAlarm"),
        // arming ones too but a disjoint set. Switching between the two clears what can't
        // mean anything in the new shape, the same way every other foreign filter goes.
        if (kind == TriggerKind.Arming)
            EventTypes.RemoveAll(t => !TriggerScope.ArmingEventTypes.Contains(t, StringComparer.OrdinalIgnoreCase));
        else
            EventTypes.RemoveAll(t => TriggerScope.ArmingEventTypes.Contains(t, StringComparer.OrdinalIgnoreCase));

        if (!keepsSensor) {
            SensorCategories.Clear();
            SensorTypes.Clear();
            SensorIds.Clear();
        }
        if (!keepsPerson) PersonIds.Clear();
        if (!keepsPanel)  {
            PanelIds.Clear();
            ZoneNumbers.Clear();
        }
        if (!keepsEvents) {
            Natures.Clear();
            EventTypes.Clear();
        }

        // Set after the clearing, so Kind now reports the new kind.
        WhenConditionHolds = kind == TriggerKind.Condition;

        // Condition and Any add no source; Condition is carried by the gate instead.
        switch (kind) {
        case TriggerKind.Sensor:   Sources.Add(TriggerSource.Sensor); break;
        case TriggerKind.Person:   Sources.Add(TriggerSource.Person); break;
        case TriggerKind.Panel:    Sources.Add(TriggerSource.Panel); break;
        case TriggerKind.Schedule: Sources.Add(TriggerSource.Schedule); break;
        case TriggerKind.Arming:   Sources.Add(TriggerSource.Arming); break;
        }
    }

    [JsonIgnore]
    public bool IsScheduleTrigger => Sources.Contains(TriggerSource.Schedule) ||
        ScheduleIds.Count > 0;

    // The whole Arming kind: any scope naming the Arming source evaluates as arming-only,
    // consistent with IsScheduleTrigger's own leniency posture.
    [JsonIgnore]
    public bool IsArmingTrigger => Sources.Contains(TriggerSource.Arming);

    /// <summary>
    /// An empty edge list means Start only, never both edges.
    /// </summary>
    public bool ListensTo(ScheduleEdge edge) =>
        ScheduleEdges.Count == 0 ? edge == ScheduleEdge.Start : ScheduleEdges.Contains(edge);

    // A rule's trigger is exactly one thing, so when Schedule arrives the alarm trigger material goes with it: a stale sensor or panel to scope by
    // would silently stop the rule from ever firing if its owning schedule ever stopped being named as this trigger.
    public void BecomeScheduleTrigger() {
        // Clears everything except ScheduleIds and ScheduleEdges, so the chosen schedules survive
        // the switch.
        Sources.Clear();
        SensorCategories.Clear();
        SensorTypes.Clear();
        SensorIds.Clear();
        PersonIds.Clear();
        PanelIds.Clear();
        ZoneNumbers.Clear();
        Natures.Clear();
        EventTypes.Clear();
        ProfileIds.Clear();
        // A rule's trigger is one thing, and the condition gate is part of it.
        WhenConditionHolds = false;
        Sources.Add(TriggerSource.Schedule);
    }

    public void ClearScheduleTrigger() {
        // Leaves the sensor, panel and person filters as they are.
        Sources.Remove(TriggerSource.Schedule);
        ScheduleIds.Clear();
        // The edge selection means nothing without a schedule behind it.
        ScheduleEdges.Clear();
    }

    // "At least one edge": unticking the last box is refused (returns false) rather than leaving a trigger that matches nothing — an unticking
    // that silently matched nothing would look like a dead rule, which is harder to track down than a schedule that still fires.
    public bool ToggleScheduleEdge(ScheduleEdge edge) {
        // The effective set, so a default of Start only turns into an explicit list on the first
        // toggle.
        var current = new[] { ScheduleEdge.Start, ScheduleEdge.End }.Where(ListensTo).ToList();
        if (!current.Remove(edge)) current.Add(edge);
        // Refused toggles leave ScheduleEdges unchanged.
        if (current.Count == 0) return false;

        // Replaces the list, and so also pins the default into an explicit entry.
        ScheduleEdges = current;
        return true;
    }

    // Does this trigger cover an evaluation context? Empty scope covers everything.
    public bool Matches(EvaluationContext ctx) {
        // A schedule boundary belongs to no signal rule and no signal to a schedule rule either;
        // neither test may read a schedule edge as if it were a sensor reading.
        if (ctx.Kind == EvaluationKind.ScheduleEdge)
            return IsScheduleTrigger
                && ctx.ScheduleId is { } s
                && ScheduleIds.Contains(s)
                && ctx.Edge is { } e
                && ListensTo(e);

        // A schedule rule never matches anything but a schedule edge.
        if (IsScheduleTrigger) return false;

        // A profile transition belongs to no signal rule and no signal belongs to an arming rule: a profile's crossing
        // whenever its condition flips, and a sensor's own reading is a different question than whether a switch is set.
        if (ctx.Kind == EvaluationKind.Arming)
            return IsArmingTrigger &&
                (ProfileIds.Count == 0 || ctx.ProfileId is { } p && ProfileIds.Contains(p)) &&
                (EventTypes.Count == 0 || ctx.EventType is not null && EventTypes.Contains(ctx.EventType, StringComparer.OrdinalIgnoreCase));

        // Likewise, an arming rule never matches anything but an arming transition.
        if (IsArmingTrigger)   return false;

        // Empty filters match every signal; a condition gate with no filter matches none, the tick
        // checks it.
        if (!HasFilters) return !WhenConditionHolds;

        // The source comes from the context: a panel id wins over a person id, and anything else
        // counts as a sensor.
        var source = ctx.PanelId is not null ? TriggerSource.Panel
                   : ctx.PersonId is not null ? TriggerSource.Person
                   : TriggerSource.Sensor;
        if (Sources.Count > 0 && !Sources.Contains(source)) return false;

        // A context with no nature fails a nature filter instead of passing it.
        if (Natures.Count > 0 &&
            (ctx.Nature is not { } nature || !Natures.Contains(nature)))
            return false;

        if (EventTypes.Count > 0 &&
            (ctx.EventType is null || !EventTypes.Contains(ctx.EventType, StringComparer.OrdinalIgnoreCase)))
            return false;

        switch (source) {
        case TriggerSource.Person:
            if (PersonIds.Count > 0 &&
                (ctx.PersonId is not { } ident || !PersonIds.Contains(ident)))
                return false;
            // A person has nothing beneath them a sensor kind could narrow.
            if (Sources.Count == 0 &&
                (SensorIds.Count > 0 || SensorCategories.Count > 0 || SensorTypes.Count > 0 ||
                 PanelIds.Count > 0))
                return false;
            break;
        case TriggerSource.Panel:
            if (PanelIds.Count > 0 &&
                (ctx.PanelId is not { } panel || !PanelIds.Contains(panel)))
                return false;
            if (ZoneNumbers.Count > 0 &&
                (ctx.ZoneNumber is not { } zone || !ZoneNumbers.Contains(zone)))
                return false;
            // A panel event carrying a sensor must pass the sensor id and type filters as well.
            if (ctx.SensorId is { } sensorId) {
                if (SensorIds.Count > 0 && !SensorIds.Contains(sensorId)) return false;
                if (!TypeMatches(ctx)) return false;
            }
            // A panel event with no sensor behind it can't satisfy a sensor filter,
            // unless the trigger names the panel source outright.
            else if (SensorIds.Count > 0 || SensorCategories.Count > 0 || SensorTypes.Count > 0) {
                // Returns at once, so the trailing checks are skipped.
                return Sources.Contains(TriggerSource.Panel);
            }
            break;
        default:
            // A sensor reading can't satisfy a trigger narrowed only to people or panels.
            if (Sources.Count == 0 &&
                (PersonIds.Count > 0 || PanelIds.Count > 0) &&
                SensorIds.Count == 0 && SensorCategories.Count == 0 && SensorTypes.Count == 0)
                return false;
            if (SensorIds.Count > 0 &&
                (ctx.SensorId is not { } id || !SensorIds.Contains(id)))
                return false;
            return TypeMatches(ctx);
        }
        return true;
    }

    private bool TypeMatches(EvaluationContext ctx) {
        // No type or category filter lets everything through; a filter then needs a known sensor
        // type.
        if (SensorCategories.Count == 0 && SensorTypes.Count == 0) return true;
        if (!ctx.HasSensorType) return false;

        // Type and category are alternatives: one hit from either is enough.
        if (SensorTypes.Count > 0 && SensorTypes.Contains(ctx.SensorType)) return true;
        if (SensorCategories.Count > 0 &&
            SensorCategories.Contains(SensorMeta.GetCategory(ctx.SensorType))) return true;
        return false;
    }

    // Sensor coverage, consistent with Matches' own SensorIds/Types/Categories handling,
    // minus the Panel/Person source narrowing.
    public bool CoversSensor(int sensorId, SensorType type, int? siteId) {
        if (IsScheduleTrigger) return false;
        // Unlike Matches, any named source but Sensor rules coverage out.
        if (Sources.Count > 0 && !Sources.Contains(TriggerSource.Sensor)) return false;
        if (SensorIds.Count > 0 && !SensorIds.Contains(sensorId)) return false;

        if (SensorTypes.Count > 0 && SensorTypes.Contains(type)) return true;
        if (SensorCategories.Count > 0 && SensorCategories.Contains(SensorMeta.GetCategory(type))) return true;
        // Type or category filters that exist but don't hit mean not covered.
        return SensorTypes.Count == 0 && SensorCategories.Count == 0;
    }

    public bool CoversPerson(int personId) {
        if (IsScheduleTrigger) return false;
        if (Sources.Count > 0 && !Sources.Contains(TriggerSource.Person)) return false;
        // Person coverage needs the Person source or no source at all, plus an id match when ids
        // are listed.
        return PersonIds.Count == 0 || PersonIds.Contains(personId);
    }

    // The per-scope half of the re-firing. Two alerts that land together and both
    // match must not both fire — but two distinct panels, or two distinct sensors
    // of one kind, must each fire; they are what the trigger exists to act on.
    public static string ScopeKey(EvaluationContext ctx) =>
        (object?)ctx.ScheduleId is { } s     ? $"schedule:{s}" :
        (object?)ctx.ProfileId is { } p      ? $"profile:{p}" :
        ctx.PanelId is { } panel            ? $"panel:{panel}" +
                                              (ctx.ZoneNumber is { } z ? $"/z{z}" : "") :
        (object?)ctx.SensorId is { } sensor ? $"sensor:{sensor}" :
        (object?)ctx.PersonId is { } person ? $"person:{person}" :
        ctx.SiteId is { } site              ? $"site:{site}" :
        "tenant";

    // The event types an Arming-kind rule can filter on. An empty EventTypes filter matches all of them;
    // SetKind uses this list to keep arming and alarm event types apart.
    public static readonly IReadOnlyList<string> ArmingEventTypes = ["ProfileArmed", "ProfileDisarmed", "ArmRefused"];

    /// <summary>
    /// Lists are public and settable so they serialize; setting one to null would break every Count
    /// check here.
    /// </summary>
    public List<TriggerSource> Sources { get; set; } = [];
    public List<SensorCategory> SensorCategories { get; set; } = [];
    public List<SensorType> SensorTypes { get; set; } = [];
    public List<int> SensorIds { get; set; } = [];
    public List<int> PersonIds { get; set; } = [];
    public List<int> PanelIds { get; set; } = [];
    public List<int> ZoneNumbers { get; set; } = [];
    public List<EventNature> Natures { get; set; } = [];
    public List<string> EventTypes { get; set; } = [];
    public List<int> ProfileIds { get; set; } = [];
    public List<int> ScheduleIds { get; set; } = [];
    public List<ScheduleEdge> ScheduleEdges { get; set; } = [];
}
