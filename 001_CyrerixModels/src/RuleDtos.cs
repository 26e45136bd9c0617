/*
 * Defines the rule condition tree that is stored as JSON: ConditionNode is the abstract base, and
 * its "type" property picks the concrete condition class when read back. LogicalGroup nests
 * further nodes under an operator, so a rule is a tree of groups with leaf conditions at the
 * bottom. Most leaf classes only hold settings and their defaults. ObjectDetectedCondition is the
 * exception, with its own matching logic and a legacy JSON alias. SensorStates and PersonStates
 * supply the state strings those conditions compare against, plus display labels.
 */
using System.Text.Json.Serialization;

namespace Cyrerix.Models;

// Each concrete condition must be registered here with a unique discriminator, because
// System.Text.Json rejects derived types that are not listed when it serializes or deserializes
// them through ConditionNode.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(LogicalGroup), "logical")]
[JsonDerivedType(typeof(SensorTypeCondition), "sensorType")]
[JsonDerivedType(typeof(ThresholdCondition), "threshold")]
[JsonDerivedType(typeof(ValueRateCondition), "valueRate")]
[JsonDerivedType(typeof(SensorStateCondition), "sensorState")]
[JsonDerivedType(typeof(SensorOfflineDurationCondition), "sensorOfflineDuration")]
[JsonDerivedType(typeof(SensorCountCondition), "sensorCount")]
[JsonDerivedType(typeof(HistoryCondition), "history")]
[JsonDerivedType(typeof(EventFrequencyCondition), "eventFrequency")]
[JsonDerivedType(typeof(CooldownCondition), "cooldown")]
[JsonDerivedType(typeof(DailyFireCountCondition), "dailyFireCount")]
[JsonDerivedType(typeof(TimeOfDayCondition), "timeOfDay")]
[JsonDerivedType(typeof(DayOfWeekCondition), "dayOfWeek")]
[JsonDerivedType(typeof(DateRangeCondition), "dateRange")]
[JsonDerivedType(typeof(AnnualPeriodCondition), "annualPeriod")]
[JsonDerivedType(typeof(SolarCondition), "solar")]
[JsonDerivedType(typeof(ScheduleCondition), "schedule")]
[JsonDerivedType(typeof(ActiveIncidentCondition), "activeIncident")]
[JsonDerivedType(typeof(IncidentAgeDurationCondition), "incidentAgeDuration")]
[JsonDerivedType(typeof(IncidentConfidenceCondition), "incidentConfidence")]
[JsonDerivedType(typeof(PersonStateCondition), "personState")]
[JsonDerivedType(typeof(PersonStationaryCondition), "personStationary")]
[JsonDerivedType(typeof(PersonLastSeenCondition), "personLastSeen")]
[JsonDerivedType(typeof(GeofenceCondition), "geofence")]
[JsonDerivedType(typeof(VariableCondition), "variable")]
[JsonDerivedType(typeof(VariableThresholdCondition), "variableThreshold")]
[JsonDerivedType(typeof(ObjectDetectedCondition), "objectDetected")]
[JsonDerivedType(typeof(ProfileArmedCondition), "profileArmed")]
public abstract class ConditionNode { }

/// <summary>
/// Operator is a free string that defaults to "AND". N and WindowSeconds stay null unless set.
/// Nodes starts as an empty list, so a group built in code, or read from JSON that lacks the
/// property, holds no null.
/// </summary>
public class LogicalGroup : ConditionNode
{
    public string Operator { get; set; } = "AND";
    public int? N { get; set; }
    public int? WindowSeconds { get; set; }
    public List<ConditionNode> Nodes { get; set; } = [];
}

public class SensorTypeCondition : ConditionNode
{
    public List<SensorCategory> Categories { get; set; } = [];
    public List<SensorType> Types { get; set; } = [];
}

public class ThresholdCondition : ConditionNode
{
    public ComparisonOperator Operator { get; set; }
    public double Value { get; set; }
}

public class ValueRateCondition : ConditionNode
{
    /// <summary>
    /// Without explicit values, OverLastN is 3 and Absolute is true. Delta and Operator keep their
    /// type defaults.
    /// </summary>
    public int OverLastN { get; set; } = 3;
    public double Delta { get; set; }
    public ComparisonOperator Operator { get; set; }
    public bool Absolute { get; set; } = true;
}

/// <summary>
/// Per-sensor state names recognized by the rule conditions.
/// </summary>
public static class SensorStates
{
    public const string Online = "Online";
    public const string Offline = "Offline";
    public const string Armed = "Armed";
    public const string Disarmed = "Disarmed";
    public const string InAlarm = "InAlarm";
    public const string Restored = "Restored";

    /// <summary>
    /// The order here is Online, Offline, InAlarm, Restored, Armed, Disarmed, which is not the
    /// declaration order. Anything that iterates All sees this sequence.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Online, Offline, InAlarm, Restored, Armed, Disarmed];

    /// <summary>
    /// Only InAlarm is reworded, to "In alarm". Every other value comes back unchanged, so
    /// Label("Offline") returns "Offline".
    /// </summary>
    public static string Label(string state) => state == InAlarm ? "In alarm" : state;
}

public class SensorStateCondition : ConditionNode
{
    public int? SensorId { get; set; }
    public string State { get; set; } = SensorStates.Online;
}
public class SensorOfflineDurationCondition : ConditionNode
{
    public int? SensorId { get; set; }
    public int MinMinutes { get; set; } = 30;
}
public class SensorCountCondition : ConditionNode
{
    public int Value { get; set; }
    public ComparisonOperator Operator { get; set; }
    public List<SensorCategory> Categories { get; set; } = [];
    public string State { get; set; } = SensorStates.Online;
}

/// <summary>
/// A detected object with its label, confidence score and the regions it was seen in.
/// <see cref="Group"/> is resolved from the label on construction.
/// </summary>
public sealed record DetectedObject(string Label, double Score, IReadOnlyList<string> Regions)
{
    /// <summary>
    /// Group is computed once from the constructor's Label. A with-expression that changes Label
    /// copies the old Group rather than recomputing it, and an initializer can override it
    /// outright.
    /// </summary>
    public DetectionGroup? Group { get; init; } = DetectionGroups.Of(Label);
}

/// <summary>
/// Fires when a detected object belongs to one of <see cref="Groups"/> (empty = any),
/// scores at least <see cref="MinScore"/>, and lies in one of <see cref="Regions"/>
/// (empty = any).
/// </summary>
public class ObjectDetectedCondition : ConditionNode
{
    /// <summary>
    /// This constant also seeds MinScore, so a condition read without "minScore" requires 0.5.
    /// </summary>
    public const double DefaultMinScore = 0.5;

    public List<DetectionGroup> Groups { get; set; } = [];
    public double MinScore { get; set; } = DefaultMinScore;
    public List<string> Regions { get; set; } = [];

    // Older serialized rules carry a "classes" list; it is read into Groups and never written.
    [System.Text.Json.Serialization.JsonInclude]
    [System.Text.Json.Serialization.JsonPropertyName("classes")]
    private List<string>? LegacyClasses
    {
        get => null;
        // The setter replaces Groups wholesale. If the JSON carries both "groups" and "classes",
        // whichever appears later in the document wins.
        set { if (value is not null) Groups = DetectionGroups.FromClasses(value); }
    }

    /// <summary>
    /// The checks run in order: group, then score, then region. With non-empty Groups, an object
    /// whose Group is null fails at once. The negated &gt;= also rejects a NaN score. When
    /// forRestore is true the score check is skipped, and an object with no regions passes the
    /// region test. For example, with MinScore 0.5 and Regions ["Driveway "], an object scoring
    /// 0.49 in "driveway" fails normally but matches for restore, while a 0.7 score matches either
    /// way.
    /// </summary>
    public bool Matches(DetectedObject obj, bool forRestore = false)
    {
        if (Groups.Count > 0 && (obj.Group is not { } group || !Groups.Contains(group))) return false;
        if (!forRestore && !(obj.Score >= MinScore)) return false;
        if (Regions.Count == 0 || (forRestore && obj.Regions.Count == 0)) return true;
        return Regions.Any(r => obj.Regions.Any(o => NameEquals(r, o)));
    }

    /// <summary>
    /// Names are compared after trimming and ignoring case, and the null-conditional keeps null
    /// inputs from throwing. Two nulls compare equal.
    /// </summary>
    private static bool NameEquals(string a, string b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
public class HistoryCondition : ConditionNode
{
    public int WithinMinutes { get; set; } = 60;
    public List<SensorCategory> Categories { get; set; } = [];
    public List<SensorType> Types { get; set; } = [];
    public List<EventNature> Natures { get; set; } = [];
    /// <summary>
    /// MustBeAbsent defaults to false. The other fields default to a 60-minute window and empty
    /// filter lists.
    /// </summary>
    public bool MustBeAbsent { get; set; }
}

public class EventFrequencyCondition : ConditionNode
{
    public int WithinMinutes { get; set; } = 10;
    public int Count { get; set; } = 5;
    /// <summary>
    /// Operator is left at the enum's zero value here, whereas DailyFireCountCondition sets Lt
    /// explicitly.
    /// </summary>
    public ComparisonOperator Operator { get; set; }
    public List<SensorCategory> Categories { get; set; } = [];
    public List<SensorType> Types { get; set; } = [];
    public List<EventNature> Natures { get; set; } = [];
}

public class CooldownCondition : ConditionNode
{
    public int MinMinutes { get; set; } = 60;
}

public class DailyFireCountCondition : ConditionNode
{
    public ComparisonOperator Operator { get; set; } = ComparisonOperator.Lt;
    public int Count { get; set; } = 3;
}

public class TimeOfDayCondition : ConditionNode
{
    /// <summary>
    /// The defaults 0 and 1439 (23 × 60 + 59) cover every minute of the day, from 00:00 through
    /// 23:59.
    /// </summary>
    public int FromMinutes { get; set; }
    public int ToMinutes { get; set; } = 1439;
}

public class DayOfWeekCondition : ConditionNode
{
    public List<DayOfWeek> Days { get; set; } = [];
}

public class DateRangeCondition : ConditionNode
{
    /// <summary>
    /// Both bounds default to default(DateOnly) when unset.
    /// </summary>
    public DateOnly From { get; set; }
    public DateOnly To { get; set; }
}

public class AnnualPeriodCondition : ConditionNode
{
    /// <summary>
    /// The defaults run from month 1 day 1 to month 12 day 31, which spans the whole year.
    /// </summary>
    public int FromMonth { get; set; } = 1;
    public int FromDay { get; set; } = 1;
    public int ToMonth { get; set; } = 12;
    public int ToDay { get; set; } = 31;
}

public class SolarCondition : ConditionNode
{
    public int OffsetMinutes { get; set; }
    /// <summary>
    /// Reference and Operator are plain strings rather than enums, so deserialization accepts any
    /// text. Only the defaults "sunset" and "after" are set here.
    /// </summary>
    public string Reference { get; set; } = "sunset";
    public string Operator { get; set; } = "after";
}

public class ScheduleCondition : ConditionNode
{
    public int? ScheduleId { get; set; }
    /// <summary>
    /// MustBeActive defaults to true, while ScheduleId stays null unless given.
    /// </summary>
    public bool MustBeActive { get; set; } = true;
}

public class ProfileArmedCondition : ConditionNode
{
    public int? ProfileId { get; set; }
    /// <summary>
    /// MustBeArmed defaults to true, while ProfileId stays null unless given.
    /// </summary>
    public bool MustBeArmed { get; set; } = true;
}

public class ActiveIncidentCondition : ConditionNode
{
    public string? EventDomain { get; set; }
    public IncidentSeverity? MinSeverity { get; set; }
}

public class IncidentAgeDurationCondition : ConditionNode
{
    public string? EventDomain { get; set; }
    public int MinMinutes { get; set; } = 30;
}

public class IncidentConfidenceCondition : ConditionNode
{
    public string? EventDomain { get; set; }
    /// <summary>
    /// MinConfidence defaults to C3_Probable unless the JSON supplies another value.
    /// </summary>
    public IncidentConfidence MinConfidence { get; set; } = IncidentConfidence.C3_Probable;
}

public static class PersonStates
{
    public const string Online = "Online";
    public const string Offline = "Offline";
    public const string PanicAlarm = "PanicAlarm";

    /// <summary>
    /// PersonStates has three values, and Label rewrites only PanicAlarm, to "Panic alarm".
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Online, Offline, PanicAlarm];

    public static string Label(string s) => s == PanicAlarm ? "Panic alarm" : s;
}

public class PersonStateCondition : ConditionNode
{
    public int? PersonId { get; set; }
    public string State { get; set; } = PersonStates.Online;
}

public class PersonStationaryCondition : ConditionNode
{
    public int? PersonId { get; set; }
    public int MinMinutes { get; set; } = 30;
}

public class PersonLastSeenCondition : ConditionNode
{
    public int? PersonId { get; set; }
    public int OlderThanMinutes { get; set; } = 60;
}

public class GeofenceCondition : ConditionNode
{
    public int? GeofenceId { get; set; }
    public int? PersonId { get; set; }
    /// <summary>
    /// Both ids are nullable, and MustBeInside defaults to true.
    /// </summary>
    public bool MustBeInside { get; set; } = true;
}

public class VariableCondition : ConditionNode
{
    /// <summary>
    /// Key defaults to an empty string rather than null. EqualsValue stays nullable.
    /// </summary>
    public string Key { get; set; } = "";
    public string? EqualsValue { get; set; }
}

public class VariableThresholdCondition : ConditionNode
{
    public string Key { get; set; } = "";
    public ComparisonOperator Operator { get; set; }
    public double Value { get; set; }
}
