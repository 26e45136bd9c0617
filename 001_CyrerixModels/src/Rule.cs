/*
 * Declares the shared vocabulary of the rule model. It holds enums for comparison operators,
 * incident severity, status and confidence, action types and when actions fire, rule node kinds,
 * and person and device-command states. It also holds string constants naming solar reference
 * points and before/after directions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

/// <summary>
/// The attribute makes System.Text.Json use ComparisonOperatorJsonConverter wherever this enum is
/// read or written, instead of its default numeric form.
/// </summary>
[JsonConverter(typeof(ComparisonOperatorJsonConverter))]
public enum ComparisonOperator { Gt, Gte, Lt, Lte, Eq, Neq }

/// <summary>
/// Members take the default values 0 to 5 in rising order of severity, so a numeric test such as
/// severity &gt;= High picks High and Critical. EventSeverity runs the other way, with Critical as
/// 0.
/// </summary>
public enum IncidentSeverity { Unclassified, Info, Low, Medium, High, Critical }
public enum PersonEventType    { Movement, PanicAlarm, Keepalive }
public enum MqttPayloadFormat  { Cyrerix, Plain }
public enum IncidentStatus     { Ongoing, Resolved }
public enum VariableOperation  { Set, Increment }
public enum ActionType         { CreateIncident, EmailNotification, WebhookCall, SmsNotification, SetVariable, ClearVariable, SuppressIncident, EscalateIncident, ArmZone, DisarmZone, DeviceCommand, ArmPlace, DisarmPlace }
public enum ActionWhen         { OnNewIncident, OnEveryEvent, OnResolve }
/// <summary>
/// The five levels are numbered 0 to 4 from C1 to C5, so a higher value means more confidence.
/// </summary>
public enum IncidentConfidence { C1_Unconfirmed, C2_Suspected, C3_Probable, C4_Confirmed, C5_Verified }
public enum RuleNodeKind       { Trigger, Group, Condition, Action }

public static class SolarReferences
{
    public const string Sunrise = "sunrise";
    public const string Sunset  = "sunset";
    public const string Before  = "before";
    public const string After   = "after";
}
public enum PersonStatus       { Unknown, Online, PanicAlarm, Offline }
public enum DeviceCommandTarget { Sensor, SiteOutputs, ZoneOutputs }
