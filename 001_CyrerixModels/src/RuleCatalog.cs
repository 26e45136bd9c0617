/*
 * Defines the rule node palette as a fixed, ordered list of node definitions: the trigger, the
 * logical group, the conditions and the actions. It also offers lookups between palette keys,
 * condition classes and action types. Palette keys are looked up in a dictionary built from that
 * list. Condition keys come from the JsonDerivedType attributes on ConditionNode, so a
 * discriminator must also appear as a palette Key for For(ConditionNode) to succeed. Action keys
 * are derived from the enum name: KeyFor(ActionType.CreateIncident) yields "action." plus
 * "createIncident", which matches its catalogue entry. ToJson and CssClass turn the same list and
 * kinds into UI data.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>Describes one kind of rule node for the UI palette.</summary>
public sealed record RuleNodeDef(
    string Key,
    RuleNodeKind Kind,
    string Label,
    string Description,
    string Group,
    string Icon,
    bool FormSupported = true,
    bool TimerDriven = false,
    ActionType? ActionType = null)
{
    /// <summary>Conditions that compare a sensor reading carry a numeric value.</summary>
    public bool NeedsSensorValue => Key is "threshold" or "valueRate";
}

/// <summary>
/// The rule node palette: the trigger, rule group,
/// all condition types and all action types, with labels and icons.
/// </summary>
public static class RuleCatalog
{
    /// <summary>Every selectable rule node, in palette order.</summary>
    public static readonly IReadOnlyList<RuleNodeDef> All =
    [
        new RuleNodeDef(TriggerKey, RuleNodeKind.Trigger, "Trigger",
            "What starts this rule: an event from sensors, people or alarm panels, a schedule changing, or a state that has lasted.", "Logic", "bi-lightning-charge"),

        new RuleNodeDef(GroupKey, RuleNodeKind.Group, "Logic group",
            "Combines conditions: all of, any of, none of, at least N, in sequence, sustained.", "Logic", "bi-diagram-3"),

        // Sensors
        new RuleNodeDef("sensorType", RuleNodeKind.Condition, "Sensor type", "The triggering sensor is one of these categories or types.", "Sensors", "bi-cpu", FormSupported: false),
        new RuleNodeDef("threshold", RuleNodeKind.Condition, "Value threshold", "The reading's value is above, below or equal to a number.", "Sensors", "bi-speedometer2"),
        new RuleNodeDef("valueRate", RuleNodeKind.Condition, "Value change", "The value changed by at least this much over the last N readings.", "Sensors", "bi-graph-up-arrow"),
        new RuleNodeDef("sensorState", RuleNodeKind.Condition, "Sensor state", "A sensor is online, offline, in alarm, restored, armed or disarmed.", "Sensors", "bi-toggle-on"),
        new RuleNodeDef("sensorOfflineDuration", RuleNodeKind.Condition, "Sensor offline for", "A sensor has been offline for at least N minutes.", "Sensors", "bi-wifi-off", TimerDriven: true),
        new RuleNodeDef("sensorCount", RuleNodeKind.Condition, "Sensor count", "How many sensors at the place are in a given state.", "Sensors", "bi-123"),
        new RuleNodeDef("history", RuleNodeKind.Condition, "Recent event", "An event of a kind happened (or did not) in the last N minutes.", "Sensors", "bi-clock-history", TimerDriven: true),
        new RuleNodeDef("eventFrequency", RuleNodeKind.Condition, "Event frequency", "How many events of a kind happened in the last N minutes.", "Sensors", "bi-activity"),
        new RuleNodeDef("profileArmed", RuleNodeKind.Condition, "Profile armed", "An arming profile is armed (or not), or the sensor that fired is guarded by an armed profile. Intruder detection.", "Sensors", "bi-shield-check"),
        new RuleNodeDef("objectDetected", RuleNodeKind.Condition, "Object detected", "A camera's object detection sees a person, vehicle or animal appear, optionally in a region. Not when it goes away.", "Sensors", "bi-person-bounding-box"),

        // Time
        new RuleNodeDef("timeOfDay", RuleNodeKind.Condition, "Time of day", "Between two times; wraps midnight.", "Time", "bi-clock"),
        new RuleNodeDef("dayOfWeek", RuleNodeKind.Condition, "Day of week", "Only on these weekdays.", "Time", "bi-calendar-week"),
        new RuleNodeDef("dateRange", RuleNodeKind.Condition, "Date range", "Between two calendar dates.", "Time", "bi-calendar-range"),
        new RuleNodeDef("annualPeriod", RuleNodeKind.Condition, "Annual period", "A recurring period every year, e.g. 24 Dec to 6 Jan.", "Time", "bi-calendar-event"),
        new RuleNodeDef("solar", RuleNodeKind.Condition, "Sunrise / sunset", "Before or after sunrise or sunset at the place.", "Time", "bi-sunset"),
        new RuleNodeDef("schedule", RuleNodeKind.Condition, "Schedule", "A named schedule (business hours, a maintenance window …) is active, or is not.", "Time", "bi-calendar2-check"),
        new RuleNodeDef("cooldown", RuleNodeKind.Condition, "Cooldown", "The rule has not fired in the last N minutes.", "Time", "bi-hourglass-split"),
        new RuleNodeDef("dailyFireCount", RuleNodeKind.Condition, "Daily limit", "How many times the rule has fired today.", "Time", "bi-calendar-check"),

        // Incidents
        new RuleNodeDef("activeIncident", RuleNodeKind.Condition, "Ongoing incident", "An incident is currently ongoing (optionally of a domain and minimum severity).", "Incidents", "bi-exclamation-triangle"),
        new RuleNodeDef("incidentAgeDuration", RuleNodeKind.Condition, "Incident older than", "An ongoing incident has lasted at least N minutes.", "Incidents", "bi-stopwatch", TimerDriven: true),
        new RuleNodeDef("incidentConfidence", RuleNodeKind.Condition, "Incident confidence", "An ongoing incident has at least this confidence.", "Incidents", "bi-patch-check"),

        // People
        new RuleNodeDef("personState", RuleNodeKind.Condition, "Person status", "A person is online, offline or has raised a panic alarm.", "People", "bi-person"),
        new RuleNodeDef("personStationary", RuleNodeKind.Condition, "Person not moving", "A person has not moved for at least N minutes.", "People", "bi-person-standing", TimerDriven: true),
        new RuleNodeDef("personLastSeen", RuleNodeKind.Condition, "Person not reporting", "A person has not checked in for at least N minutes.", "People", "bi-person-x", TimerDriven: true),
        new RuleNodeDef("geofence", RuleNodeKind.Condition, "Geofence", "A person is inside or outside a geofence.", "People", "bi-geo"),

        // Variables
        new RuleNodeDef("variable", RuleNodeKind.Condition, "Variable", "A rule variable exists or has a value.", "Variables", "bi-braces"),
        new RuleNodeDef("variableThreshold", RuleNodeKind.Condition, "Variable number", "A rule variable's number compared to a value.", "Variables", "bi-braces-asterisk"),

        // Actions
        new RuleNodeDef("action.createIncident", RuleNodeKind.Action, "Create incident", "Open an incident (or add this event to the ongoing one).", "Actions", "bi-bell", ActionType: Cyrerix.Models.ActionType.CreateIncident),
        new RuleNodeDef("action.emailNotification", RuleNodeKind.Action, "Send email", "Email one or more recipients.", "Actions", "bi-envelope", ActionType: Cyrerix.Models.ActionType.EmailNotification),
        new RuleNodeDef("action.webhookCall", RuleNodeKind.Action, "Call webhook", "HTTP request to an external URL.", "Actions", "bi-link-45deg", ActionType: Cyrerix.Models.ActionType.WebhookCall),
        new RuleNodeDef("action.smsNotification", RuleNodeKind.Action, "Send SMS", "Text message (requires an SMS provider).", "Actions", "bi-chat-dots", ActionType: Cyrerix.Models.ActionType.SmsNotification),
        new RuleNodeDef("action.setVariable", RuleNodeKind.Action, "Set variable", "Set or increment a rule variable, optionally expiring.", "Actions", "bi-braces", ActionType: Cyrerix.Models.ActionType.SetVariable),
        new RuleNodeDef("action.clearVariable", RuleNodeKind.Action, "Clear variable", "Delete a rule variable.", "Actions", "bi-x-square", ActionType: Cyrerix.Models.ActionType.ClearVariable),
        new RuleNodeDef("action.suppressIncident", RuleNodeKind.Action, "Resolve incident", "Resolve the ongoing incident of this rule.", "Actions", "bi-check2-circle", ActionType: Cyrerix.Models.ActionType.SuppressIncident),
        new RuleNodeDef("action.escalateIncident", RuleNodeKind.Action, "Escalate incident", "Raise the incident's severity or confidence.", "Actions", "bi-arrow-up-circle", ActionType: Cyrerix.Models.ActionType.EscalateIncident),
        new RuleNodeDef("action.armZone", RuleNodeKind.Action, "Arm zone", "Send an arm command to an alarm integration URL.", "Actions", "bi-shield-lock", ActionType: Cyrerix.Models.ActionType.ArmZone),
        new RuleNodeDef("action.disarmZone", RuleNodeKind.Action, "Disarm zone", "Send a disarm command to an alarm integration URL.", "Actions", "bi-shield-slash", ActionType: Cyrerix.Models.ActionType.DisarmZone),
        new RuleNodeDef("action.armPlace", RuleNodeKind.Action, "Arm place", "Arm a profile of a place, unless one of its sensors is open.", "Actions", "bi-shield-check", ActionType: Cyrerix.Models.ActionType.ArmPlace),
        new RuleNodeDef("action.disarmPlace", RuleNodeKind.Action, "Disarm place", "Disarm a profile of a place.", "Actions", "bi-shield-x", ActionType: Cyrerix.Models.ActionType.DisarmPlace),
        new RuleNodeDef("action.deviceCommand", RuleNodeKind.Action, "Operate device", "Switch, lock, open or sound an output (light, lock, siren …), optionally for a while.", "Actions", "bi-toggle-on", ActionType: Cyrerix.Models.ActionType.DeviceCommand)
    ];

    /// <summary>The pseudo key used for the trigger node in the UI.</summary>
    public const string TriggerKey = "trigger";

    /// <summary>The pseudo key used for the rule's logical group in the UI.</summary>
    public const string GroupKey = "logical";

    /// <summary>Prefix for action keys.</summary>
    public const string ActionPrefix = "action.";

    /// <summary>
    /// Built once, when the class is first used. It comes after All because static fields
    /// initialize in textual order, so All is already filled here. Lookup is ordinal and therefore
    /// case-sensitive: Find("Threshold") returns null, while Find("threshold") returns the
    /// value-threshold entry. ToDictionary throws on a repeated Key. Two palette entries sharing a
    /// key would make the class fail to initialize, and every later access to any member would then
    /// throw.
    /// </summary>
    static readonly Dictionary<string, RuleNodeDef> _byKey =
        All.ToDictionary(d => d.Key, StringComparer.Ordinal);

    /// <summary>
    /// Maps each discriminator declared with JsonDerivedType on ConditionNode to its derived class,
    /// read once by reflection. Adding a condition class with its attribute therefore makes it
    /// known to IsCondition, ConditionTypeFor and CreateCondition without changing this list. The
    /// cast requires every discriminator to be a string; an integer discriminator would throw
    /// during type initialization, and so would a repeated discriminator. CreateCondition relies on
    /// Activator.CreateInstance, so each derived class needs a public parameterless constructor.
    /// </summary>
    static readonly Dictionary<string, Type> _conditionTypes =
        typeof(ConditionNode).GetCustomAttributes<JsonDerivedTypeAttribute>()
            .ToDictionary(a => (string)a.TypeDiscriminator!, a => a.DerivedType, StringComparer.Ordinal);

    /// <summary>
    /// Reverse of _conditionTypes, so KeyFor(ConditionNode) can find a discriminator from the
    /// instance's runtime type. Lookup is by exact type: an instance of a subclass that has no
    /// attribute of its own is not found, and KeyFor throws NotSupportedException. If one class
    /// were registered under two discriminators, this ToDictionary would throw on the repeated type
    /// while the class initializes.
    /// </summary>
    static readonly Dictionary<Type, string> _conditionKeys =
        _conditionTypes.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>Every condition discriminator known to the polymorphic serializer.</summary>
    public static IReadOnlyCollection<string> ConditionDiscriminators => _conditionTypes.Keys;

    /// <summary>Looks up a node definition by key (or null).</summary>
    public static RuleNodeDef? Find(string key)
        => key is not null && _byKey.TryGetValue(key, out var d) ? d : null;

    /// <summary>Looks up a node definition by key.</summary>
    /// <exception cref="KeyNotFoundException">Unknown key.</exception>
    public static RuleNodeDef Get(string key)
        => Find(key) ?? throw new KeyNotFoundException($"Unknown rule node '{key}'");

    /// <summary>Condition node definitions, in palette order.</summary>
    public static IEnumerable<RuleNodeDef> Conditions => All.Where(d => d.Kind == RuleNodeKind.Condition);

    /// <summary>Action node definitions, in palette order.</summary>
    public static IEnumerable<RuleNodeDef> Actions => All.Where(d => d.Kind == RuleNodeKind.Action);

    /// <summary>The key of a built-in condition instance.</summary>
    /// <exception cref="NotSupportedException">Unknown condition type.</exception>
    public static string KeyFor(ConditionNode node)
        => _conditionKeys.TryGetValue(node.GetType(), out var key)
            ? key
            : throw new NotSupportedException($"No discriminator for {node.GetType().Name}");

    /// <summary>The key of an action type.</summary>
    public static string KeyFor(ActionType type)
        => ActionPrefix + char.ToLowerInvariant(type.ToString()[0]) + type.ToString()[1..];

    /// <summary>The node definition of a built-in condition instance.</summary>
    public static RuleNodeDef For(ConditionNode node) => Get(KeyFor(node));

    /// <summary>The node definition of an action type.</summary>
    public static RuleNodeDef For(ActionType type) => Get(KeyFor(type));

    /// <summary>The action type of an action key, or null when it is not an action.</summary>
    public static ActionType? ActionTypeFor(string key)
        => Find(key)?.ActionType;

    /// <summary>The condition class for a discriminator, or null when unknown.</summary>
    public static Type? ConditionTypeFor(string key)
        => _conditionTypes.TryGetValue(key, out var t) ? t : null;

    /// <summary>Whether a key names a condition node.</summary>
    public static bool IsCondition(string key) => _conditionTypes.ContainsKey(key);

    /// <summary>A new condition instance for a discriminator key.</summary>
    public static ConditionNode CreateCondition(string key)
        => (ConditionNode)(Activator.CreateInstance(ConditionTypeFor(key)
                                ?? throw new KeyNotFoundException($"Unknown condition '{key}'")))!;

    /// <summary>A new action with its config reset to an empty JSON object.</summary>
    public static RuleActionItem CreateAction(ActionType type) => new()
    {
        ActionType = type,
        ConfigJson = "{}"
    };

    /// <summary>
    /// The catalogue as a JSON array of { key, kind, label, description, group, icon }.
    /// </summary>
    public static string ToJson() =>
        JsonSerializer.Serialize(
            All.Select(d => new { d.Key, Kind = d.Kind.ToString(), d.Label, d.Description, d.Group, d.Icon }),
            new JsonSerializerOptions(JsonSerializerDefaults.Web));

    /// <summary>CSS class for a node of a given kind, for the palette.</summary>
    public static string CssClass(RuleNodeKind kind) => kind switch
    {
        RuleNodeKind.Trigger => "node-trigger",
        RuleNodeKind.Group => "node-logical",
        RuleNodeKind.Action => "node-action",
        _ => "node-condition"
    };
}
