using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// Per-type defaults for <see cref="RuleActionItem.When"/> (null resolves here). Changing a default here
/// can alter behavior for existing untagged actions — dev is empty at design time, so accepted.
/// </summary>
public static class ActionWhenDefaults
{
    /// <summary>Side-effect actions default to <see cref="ActionWhen.OnNewIncident"/>; everything else
    /// defaults to <see cref="ActionWhen.OnEveryEvent"/>.</summary>
    public static ActionWhen For(ActionType type) => type switch
    {
        ActionType.CreateIncident or ActionType.EmailNotification or ActionType.WebhookCall or ActionType.SmsNotification => ActionWhen.OnNewIncident,
        _ => ActionWhen.OnEveryEvent
    };

    /// <summary>
    /// Whether a <see cref="RuleActionItem.When"/> TAG means anything for this action type — the picker uses
    /// it to hide an irrelevant tag rather than show a picker that does nothing (type switches, not booleans).
    /// INVARIANT: every ActionType must be listed here or the When dropdown silently never renders for it
    /// after a refactor (test TypeRegistry_Routes_WhenPickerVisibility enumerates the enum).
    /// Only side-effect actions [(1–5) create_*/email/webhook/sms] and evaluate-every-event
    /// actions [(8–12) set/clear_variable/escalate/arm/disarm_zone] implement the tag — every other type runs
    /// once at trigger time regardless and ignores it.
    /// </summary>
    public static bool Applies(ActionType type) => type is >= ActionType.CreateIncident and <= ActionType.SmsNotification
        or >= ActionType.SetVariable and <= ActionType.DisarmZone;

    /// <summary>Editor labels for every choice.</summary>
    public static string Label(ActionWhen w) => w switch
    {
        ActionWhen.OnNewIncident => "New incident",
        ActionWhen.OnEveryEvent => "Every event",
        _ => "On resolve"
    };
}

/// <summary>
/// One step a rule trigger executes after its condition tree evaluates true. The AI-first
/// shape: <see cref="ActionType"/> identifies the kind and <see cref="ConfigJson"/> holds
/// that kind's plain config (an empty config is the config-less RAISE-NOW escape hatch).
/// RuleEngineRunner.ExecuteActionAsync dispatches on the type.
/// </summary>
public class RuleActionItem
{
    /// <summary>
    /// Selects both how ConfigJson is deserialized (GetConfigObject) and the default When tag
    /// (ActionWhenDefaults.For).
    /// </summary>
    public ActionType ActionType { get; set; }

    /// <summary>Optional tag stored verbatim (0=OnNewIncident, 1=OnEveryEvent, 2=OnResolve);
    /// see <see cref="EffectiveWhen"/> and <see cref="ActionWhenDefaults"/>.</summary>
    public ActionWhen? When { get; set; }

    /// <summary>The resolved tag — null resolves per type via <see cref="ActionWhenDefaults"/>.
    /// JsonIgnore: runtime-only; persisting the resolved value would
    /// freeze today's default into stored rules and defeat future default changes.</summary>
    [JsonIgnore] public ActionWhen EffectiveWhen => When ?? ActionWhenDefaults.For(ActionType);

    /// <summary>
    /// Raw config JSON for the action: an object typed per <see cref="ActionType"/> (e.g.
    /// email {"to":[...],"subject":...}; webhook {"url":...,"method":...,"headers":{...}};
    /// sms {"to":[...],"template":...}; variable {"key":...,"include...":...}) or empty/{} for
    /// config-less actions (raise_now, set_priority). The typed DTOs in code are the contract
    /// (see <see cref="GetConfig{T}"/>); this string shape is what AI clients author.
    /// </summary>
    public string ConfigJson { get; set; } = "{}";

    /// <summary>Deserialize the config into a typed DTO; an empty/invalid config yields the
    /// default-constructed DTO (config-less actions stay naturally optional).</summary>
    public T GetConfig<T>() where T : new() =>
        !string.IsNullOrWhiteSpace(ConfigJson) ? System.Text.Json.JsonSerializer.Deserialize<T>(ConfigJson, RuleJson.Options) ?? new T() : new T();

    /// <summary>Serialize a typed DTO back into <see cref="ConfigJson"/>.</summary>
    public void SetConfig<T>(T config) => ConfigJson = System.Text.Json.JsonSerializer.Serialize(config, RuleJson.Options);

    /// <summary>Deserialize the config into the DTO <see cref="ActionType"/> selects, typed as
    /// <see cref="object"/> (the entity can't hold a typed config as a property — polymorphic
    /// — so the executor resolves the DTO here). Unmapped/empty yields an empty object.</summary>
    public object GetConfigObject() => ActionType switch
    {
        ActionType.CreateIncident => GetConfig<CreateIncidentConfig>(),
        ActionType.EmailNotification => GetConfig<EmailActionConfig>(),
        ActionType.WebhookCall => GetConfig<WebhookActionConfig>(),
        ActionType.SmsNotification => GetConfig<SmsActionConfig>(),
        ActionType.SetVariable => GetConfig<SetVariableConfig>(),
        ActionType.ClearVariable => GetConfig<ClearVariableConfig>(),
        ActionType.EscalateIncident => GetConfig<EscalateIncidentConfig>(),
        ActionType.ArmZone or ActionType.DisarmZone => GetConfig<ZoneControlConfig>(),
        ActionType.DeviceCommand => GetConfig<DeviceCommandConfig>(),
        ActionType.ArmPlace or ActionType.DisarmPlace => GetConfig<ArmPlaceConfig>(),
        _ => new object(),
    };

    /// <summary>Serialize a typed DTO back into <see cref="ConfigJson"/>.</summary>
    public void SetConfigObject(object config) => ConfigJson = System.Text.Json.JsonSerializer.Serialize(config, config.GetType(), RuleJson.Options);
}

/// <summary>create_incident action config — matches <see cref="RuleEngineRunner.CreateIncidentAsync"/>.</summary>
public class CreateIncidentConfig
{
    /// <summary>Null defaults to <see cref="IncidentSeverity.Info"/>.</summary>
    public IncidentSeverity? Severity { get; set; }

    /// <summary>Stepper starting level; null defaults to <see cref="IncidentConfidence.C1_Unconfirmed"/>.
    /// Operator confirmation de-escalates (false alarm) or escalates, so 0% is not a rule outcome.</summary>
    public IncidentConfidence? InitialConfidence { get; set; }

    /// <summary>Optional {{token}} title template; null defaults to "{{rule.name}} fired".</summary>
    public string? TitleTemplate { get; set; }
}

/// <summary>email_notification action config — typed send intent. To/Subject/
/// BodyTemplate are {{token}} templates, rendered at EXECUTION time against the incident
/// and the event that matched (contact.email etc. are event-sourced, never hardcoded).</summary>
public class EmailActionConfig
{
    /// <summary>Recipient templates ("{{contact.email}}"); empty means use the default recipient.</summary>
    public List<string> To { get; set; } = [];

    /// <summary>Optional {{token}} subject override; null uses the rule-characterized default.</summary>
    public string? Subject { get; set; }

    /// <summary>Optional {{token}} body override; null sends the rendered rule-characterized body.</summary>
    public string? BodyTemplate { get; set; }
}

/// <summary>webhook_call action config — the universal escape hatch toward
/// Home Assistant or anything else.</summary>
public class WebhookActionConfig
{
    /// <summary>Target URL of the call.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>HTTP method; defaults to POST.</summary>
    public string Method { get; set; } = "POST";

    /// <summary>Additional request headers sent with the call.</summary>
    public Dictionary<string, string> Headers { get; set; } = new();

    /// <summary>Optional {{token}} body template; null sends the JSON {"event":...,"severity":...,"incidentId":...}.</summary>
    public string? BodyTemplate { get; set; }
}

/// <summary>sms_notification action config — SMS delivery rides each recipient's
/// ContactMethod (by email, name, or raw address).</summary>
public class SmsActionConfig
{
    /// <summary>Recipient templates (resolved like email recipients).</summary>
    public List<string> To { get; set; } = [];

    /// <summary>Optional {{token}} message template; null sends the rendered rule-characterized text.</summary>
    public string? MessageTemplate { get; set; }
}

/// <summary>set_variable action config — preserves the arm-then-raise
/// building block: set a variable action ahead of a create_incident action in the
/// same execution order (see <see cref="RuleEngineRunner.ExecuteActionsAsync"/>).</summary>
public class SetVariableConfig
{
    /// <summary>Variable key — every action in the token vocabulary (sibling variables.* and
    /// per-sensor sensors.* alike) previously had to know it; linked variables
    /// are the structural cure.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Literal value stored (default "1").</summary>
    public string Value { get; set; } = "1";

    /// <summary>Optional time-to-live in minutes from now.</summary>
    public int? TtlMinutes { get; set; }

    /// <summary>Write mode (SetAndFollow = "outside on → arm" without re-asserting over a
    /// manual disarm; Set = re-assert every event for reconcile-heal; AddTokenIfAbsent = inline
    /// CSV token insert).</summary>
    public VariableOperation Operation { get; set; }
}

/// <summary>clear_variable action config — sibling to set_variable: removes the variable row outright
/// (idempotent no-op when absent).</summary>
public class ClearVariableConfig
{
    /// <summary>Variable key to clear (a row that doesn't exist is a successful no-op).</summary>
    public string Key { get; set; } = string.Empty;
}

/// <summary>escalate_incident action config — the "panic button" lever: raise (or set to a floor)
/// the matched incident's severity and/or confidence via the SAME corroboration controls the UI
/// steppers use. Bounded by design — set an explicit level; neither is ever lowered/cleared by it.</summary>
public class EscalateIncidentConfig
{
    /// <summary>Severity to set; null/omitted = leave severity unchanged.</summary>
    public IncidentSeverity? Severity { get; set; }

    /// <summary>Confidence to set; null/omitted = leave confidence unchanged.</summary>
    public IncidentConfidence? Confidence { get; set; }
}

/// <summary>arm_zone / disarm_zone action config: sensor_id UI picker (EffectiveId; editable id accepted).
/// Url fallback requires at least ONE parameter — bare zonelink:// parses as Empty forever.</summary>
public class ZoneControlConfig
{
    /// <summary>zone link sensor — its EffectiveId is the target zone (the controller re-verifies
    /// SubjectKind==Zone). This IS the editable zone id — editing it re-targets the row.
    /// Deliberately NO separate zone_id knob.</summary>
    public int? SensorId { get; set; }

    /// <summary>Fallback when SensorId is unset (raw-config rows): a zonelink:// UI token carrying a
    /// zone id, tolerant of a sensor-link scheme (raw-concatenation insurance). Empty = nothing.</summary>
    public string? Url { get; set; }
}

/// <summary>arm_place / disarm_place action config: profile_id = Place.EffectiveId (UI picker).</summary>
public class ArmPlaceConfig
{
    /// <summary>place profile id (the target place, persisted in the action's ConfigJson).</summary>
    public int? ProfileId { get; set; }
}

/// <summary>device_command action config: either a sensor (SensorId) or an output type
/// (OutputType) is addressed, selected by Target; Command/Args carry the verb and its arguments.</summary>
public class DeviceCommandConfig
{
    /// <summary>Clubhouse (the rule's clubhouse) or DeviceClubhouse (the dispatcher clubhouse of <see cref="ZoneId"/>'s zone).</summary>
    public DeviceCommandTarget Target { get; set; }

    /// <summary>Sensor mode: persistent device id — resolves live on the controller.</summary>
    public int? SensorId { get; set; }

    /// <summary>Output mode: an actuator type the output catalog accepts → routed immediately,
    /// fire-and-forget, never persisted. Non-output types keep the SensorId door.</summary>
    public SensorType? OutputType { get; set; }

    /// <summary>Zone whose dispatcher clubhouse is targeted in DeviceClubhouse mode.</summary>
    public int? ZoneId { get; set; }

    /// <summary>Verb sent to the target ("on"/"off"/"toggle"/"pulse" …).</summary>
    public string Command { get; set; } = "on";

    /// <summary>Verb arguments — overlay over the target's persisted preference.</summary>
    public CommandArgs Args { get; set; } = new();

    /// <summary>Optional revert window: seconds after which the applied command is reverted.</summary>
    public int? RevertAfterSeconds { get; set; }
}

/// <summary>
/// Stock UI group names for the rule-node palette. The SEED is the single source of these strings:
/// authors may set RuleNodesEntity.Group to ANY description (a project, a building…) without a code
/// change — the UI groups by whatever string a node carries. Pinned by t/RuleNodeGroupTests.
/// </summary>
public static class RuleNodeGroups
{
    /// <summary>
    /// These strings are stored on node rows and used for grouping, so renaming one orphans
    /// existing rows under the old text.
    /// </summary>
    public const string Logic = "Logic";
    public const string Sensors = "Sensors";
    public const string Time = "Time";
    // Stock groups that end the "Other" fallback for fresh DBs. Upgraded libraries keep
    // whatever those rows already carry, exactly like Time above.
    public const string Incidents = "Incidents";
    /// <summary>
    /// Together with Incidents, these are the stock groups listed in ConditionOrder.
    /// </summary>
    public const string People = "People";
    public const string Variables = "Variables";

    /// <summary>Actions is a stock group but deliberately NOT an authorable condition bucket: actions have
    /// their own editor tab (CONDITION-ONLY list here) — the seed's bucket-move must never yank them out.</summary>
    public const string Actions = "Actions";

    /// <summary>The condition-editor tabs (which nodes can be CONDITIONS, not which column renders them —
    /// every bucket renders in every column). Actions nodes are excluded: they have their
    /// own editor tab.</summary>
    public static readonly IReadOnlyList<string> ConditionOrder =
        [Sensors, Time, Incidents, People, Variables, Logic];
}
