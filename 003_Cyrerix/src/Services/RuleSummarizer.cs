/*
 * Builds one plain-English sentence from a rule's trigger scope, condition tree and then/else
 * action lists, then appends short notes about notification throttling, auto-resolve, restore and
 * incident grouping. Summarize(Rule) reads the stored parts and falls back to a fixed message if
 * that reading raises a JsonException. The second overload assembles the when, if, then and
 * otherwise clauses through WhenClause, IfClause and ActionsClause, which all share the Join,
 * Lower and Article helpers. Ids become names through a RuleNames instance whose unset lookups
 * fall back to labels like "sensor #5". The finished sentence is capitalised once at the end, so
 * each clause builder returns a mid-sentence fragment.
 */
using System.Text;
using System.Text.Json;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Renders a rule as the sentence an owner would say it out loud: what it watches, when it
/// fires, what it does - with facility names in place of numeric ids.
/// </summary>
public static class RuleSummarizer
{
    /// <summary>
    /// Entry point for a stored rule; when no names are passed, the other overload substitutes
    /// RuleNames.None.
    /// </summary>
    public static string Summarize(Rule rule, RuleNames? names = null)
    {
        // Only a JsonException is turned into the fixed sentence below; any other exception still
        // reaches the caller.
        try
        {
            return Summarize(rule.GetTriggerScope(), rule.GetCondition(),
                rule.GetThenActions(), rule.GetElseActions(), rule, names);
        }
        catch (JsonException)
        {
            return "This rule's settings could not be read.";
        }
    }

    /// <summary>
    /// When settings is null, only the clauses are rendered and none of the trailing notes are
    /// added.
    /// </summary>
    public static string Summarize(TriggerScope scope, ConditionNode? condition,
        IReadOnlyList<RuleActionItem> then, IReadOnlyList<RuleActionItem>? otherwise,
        Rule? settings = null, RuleNames? names = null)
    {
        // RuleNames.None has no lookups, so every id renders with its default "#id" label.
        names ??= RuleNames.None;
        var sb = new StringBuilder();

        var ifClause = IfClause(condition, names);
        // A non-schedule scope whose conditions are the trigger lets the if-clause stand in for
        // the when-clause. With an empty if-clause, WhenClause is used instead and yields "when
        // the conditions hold", unless the scope is empty.
        if (scope != null && scope.WhenConditionHolds && !scope.IsScheduleTrigger && ifClause.Length > 0)
        {
            // "check only": the conditions are the trigger
            sb.Append("when ").Append(ifClause);
        }
        else
        {
            sb.Append(WhenClause(scope, names));
            if (ifClause.Length > 0) sb.Append(", if ").Append(ifClause);
        }
        var action = ActionsClause(then, names);
        // An empty then-list joins to "", which gives, for example, "When any event arrives, do
        // nothing."
        sb.Append(", ").Append(action.Length > 0 ? action : "do nothing");
        sb.Append('.');

        // A null else-list and an empty one are treated alike: both add no "Otherwise" sentence.
        if (otherwise is { Count: > 0 })
            sb.Append(" Otherwise ").Append(ActionsClause(otherwise, names)).Append('.');

        if (settings != null)
        {
            // The pattern binds the value only when it is positive, so a null or zero interval
            // adds no note.
            if (settings.MinNotifyIntervalMinutes is > 0 and var quiet)
                sb.Append($" Notifications at most every {RuleText.Minutes(quiet)}.");
            if (settings.AutoResolveAfterMinutes is > 0 and var auto)
                sb.Append($" Auto-resolves after {RuleText.Minutes(auto)} without events.");
            if (settings.ResolveOnRestore)
                sb.Append(" Resolves when the source restores.");
            // Grouping values other than PerSite and PerRule add no note.
            if (settings.IncidentGrouping == IncidentGrouping.PerSite)
                sb.Append(" One incident per place.");
            else if (settings.IncidentGrouping == IncidentGrouping.PerRule)
                sb.Append(" One incident for the whole organisation.");
        }

        // Only the first character is upper-cased, turning "when ..." into "When ...".
        return Cap(sb.ToString());
    }

    // ---- the when-clause: who reports what -------------------------------------------

    public static string WhenClause(TriggerScope scope, RuleNames names)
    {
        // The order of these checks matters: an empty scope wins over the schedule, arming and
        // condition flags.
        if (scope == null || scope.IsEmpty) return "when any event arrives";
        if (scope.IsScheduleTrigger) return "when " + RuleText.ScheduleTrigger(scope, names);
        if (scope.IsArmingTrigger) return "when " + RuleText.ArmingTrigger(scope, names);
        if (scope.WhenConditionHolds) return "when the conditions hold";

        // Explicit sources take precedence; otherwise they are inferred from whichever filters are
        // filled. For example, a scope with only PersonIds infers Person alone, so no sensor
        // subject is produced.
        var sources = scope.Sources.Count > 0 ? scope.Sources : Infer(scope);
        var who = new List<(string Phrase, bool Plural)>();

        // With no sources at all, sensors are the default subject. Among the sensor filters, ids
        // beat types, and types beat categories.
        if (sources.Count == 0 || sources.Contains(TriggerSource.Sensor))
        {
            if (scope.SensorIds.Count > 0)
                who.Add((Join(scope.SensorIds.Select(names.SensorName)), scope.SensorIds.Count > 1));
            else if (scope.SensorTypes.Count > 0)
                who.Add(("any " + Join(scope.SensorTypes.Select(t => SensorMeta.GetName(t).ToLowerInvariant()), "or") + " sensor", false));
            else if (scope.SensorCategories.Count > 0)
                who.Add(("any " + Join(scope.SensorCategories.Select(c => SensorMeta.GetCategoryName(c).ToLowerInvariant()), "or") + " sensor", false));
            else who.Add(("any sensor", false));
        }
        if (sources.Contains(TriggerSource.Person))
            who.Add(scope.PersonIds.Count > 0
                ? (Join(scope.PersonIds.Select(names.PersonName)), scope.PersonIds.Count > 1)
                : ("any person", false));
        // A panel subject never counts as plural. For example, panel 3 with zones 1 and 2 reads
        // "alarm panel #3 zone 1 and 2".
        if (sources.Contains(TriggerSource.Panel))
        {
            var phrase = scope.PanelIds.Count > 0
                ? "alarm panel " + Join(scope.PanelIds.Select(id => "#" + id))
                : "any alarm panel";
            if (scope.ZoneNumbers.Count > 0)
                phrase += " zone " + Join(scope.ZoneNumbers.Select(z => z.ToString()));
            who.Add((phrase, false));
        }

        // The verb becomes plural when more than one subject group exists or any group lists
        // several ids. For example, sensors 5 and 6 give "sensor #5 and sensor #6 report".
        var plural = who.Count > 1 || who.Any(s => s.Plural);
        string subject = Join(who.Select(s => s.Phrase), "or");
        string verb = plural ? "report" : "reports";

        var type = scope.EventTypes.Count > 0 ? Join(scope.EventTypes.Select(RuleText.EventTypeLabel), "or") : null;
        // The nature count picks the phrasing. One Alarm nature with no event type gives "an
        // alarm", while Alarm plus Trouble gives "alarm or trouble events". With neither natures
        // nor types, the result is "an event".
        string what = scope.Natures.Count switch
        {
            1 when type == null => Article(NatureWord(scope.Natures[0])),
            1 => Article(NatureWord(scope.Natures[0]) + " " + type + " event"),
            0 when type != null => Article(type + " event"),
            0 => "an event",
            _ when type == null => Join(scope.Natures.Select(NatureWord), "or") + " events",
            _ => Join(scope.Natures.Select(NatureWord), "or") + " " + type + " events"
        };

        return $"when {subject} {verb} {what}";
    }

    // ---- the if-clause ----------------------------------------------------------------

    public static string IfClause(ConditionNode? condition, RuleNames names)
        => condition == null ? "" : Cond(condition, names, top: true);

    /// <summary>
    /// Walks the condition tree recursively: a leaf is described by RuleText and has its lead word
    /// lowered, and a group joins its rendered children under its normalised operator.
    /// </summary>
    private static string Cond(ConditionNode node, RuleNames names, bool top)
    {
        if (node is not LogicalGroup group)
            return Lower(RuleText.Describe(node, names));

        var op = LogicalOperators.Normalize(group.Operator);
        // Children are rendered with top set to false, so nested multi-part groups get bracketed.
        var parts = group.Nodes.Select(n => Cond(n, names, top: false)).ToList();

        // Counts default to 1, and windows default to 60 s for SEQUENCE and 30 s for DEBOUNCE. NOT
        // and DEBOUNCE read only their first child, and an unrecognised operator reads like AND.
        string phrase = op switch
        {
            "AND" => Join(parts),
            "OR" => "any of " + Join(parts, "or"),
            "NOT" => "not " + (parts.Count > 0 ? parts[0] : "(nothing)"),
            "NAND" => "not all of " + Join(parts),
            "NOR" => "none of " + Join(parts, "or"),
            "XOR" => "exactly one of " + Join(parts, "or"),
            "AT_LEAST" => $"at least {group.N ?? 1} of " + Join(parts, "or"),
            "AT_MOST" => $"at most {group.N ?? 1} of " + Join(parts, "or"),
            "EXACTLY" => $"exactly {group.N ?? 1} of " + Join(parts, "or"),
            "SEQUENCE" => "in sequence within " + RuleText.Seconds(group.WindowSeconds ?? 60) + ": " + string.Join(", then ", parts),
            "DEBOUNCE" => (parts.Count > 0 ? parts[0] : "the condition") + " sustained for " + RuleText.Seconds(group.WindowSeconds ?? 30),
            _ => Join(parts)
        };
        // Brackets are added only to nested groups with more than one part. For example, an AND
        // holding c and an OR of a and b reads "c and (any of a or b)".
        return !top && parts.Count > 1 ? "(" + phrase + ")" : phrase;
    }

    // ---- the then/else clause ---------------------------------------------------------

    public static string ActionsClause(IEnumerable<RuleActionItem> actions, RuleNames names)
        => Join(actions.Select(a => ActionPhrase(a, names)));

    /// <summary>
    /// Incident creation is phrased from its own config and suppression has fixed wording; every
    /// other action type uses the RuleText description.
    /// </summary>
    private static string ActionPhrase(RuleActionItem a, RuleNames names)
    {
        var text = a.ActionType switch
        {
            ActionType.CreateIncident => CreatePhrase(a.GetConfig<CreateIncidentConfig>()!),
            ActionType.SuppressIncident => "resolve the incident",
            _ => Lower(RuleText.Describe(a, names))
        };

        // the per-action "when" wording is only added where it differs from the action type's default
        if (a.When is { } w && ActionWhenDefaults.Applies(a.ActionType) && w != ActionWhenDefaults.For(a.ActionType))
            text += w switch
            {
                ActionWhen.OnEveryEvent => " on every event",
                ActionWhen.OnResolve => " when it resolves",
                _ => " for new incidents only"
            };
        return text;
    }

    private static string CreatePhrase(CreateIncidentConfig c)
    {
        // A missing or Unclassified severity reads "an incident"; otherwise the severity's
        // ToString text is placed between "a" and "incident".
        var severity = c.Severity is { } s && s != IncidentSeverity.Unclassified ? $"a {s} incident" : "an incident";
        var text = "create " + severity;
        // The confidence is added only when one is set, using the Short form of its display label.
        if (c.InitialConfidence is { } conf)
            text += " at " + DisplayHelpers.Confidence(conf).Short;
        return text;
    }

    // ---- helpers ----------------------------------------------------------------------

    // lead words that are lower-cased when a reading sits mid-sentence
    private static readonly HashSet<string> GenericLeads = new(StringComparer.Ordinal)
    {
        "Value", "Change", "Any", "A", "An", "No", "Not", "Fired", "Ongoing", "Event", "Category",
        "Sensors", "Variable", "Email", "Webhook", "Create", "Set", "Clear", "Resolve", "Escalate",
        "Arm", "Disarm", "Person", "Before", "After", "This"
    };

    /// <summary>Lower-cases a reading's lead word when it is one of the generic leads, so the
    /// phrase reads correctly mid-sentence; stored copy is never rewritten, so the casing is
    /// decided here.</summary>
    private static string Lower(string s)
    {
        // Null and empty input are returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        var sp = s.IndexOf(' ');
        // Text with no space counts as one whole lead word.
        var lead = sp < 0 ? s : s[..sp];
        if (!GenericLeads.Contains(lead)) return s;      // “Heartbeat overdue …” keeps its cap
        // Only the first character changes, so "Value above 5" becomes "value above 5".
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>Capitalises the first character of the sentence.</summary>
    private static string Cap(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Expects a non-empty word and looks only at its first letter, so it gives "an alarm" but "a
    /// restore".
    /// </summary>
    private static string Article(string word)
        => "aeiou".Contains(char.ToLowerInvariant(word[0])) ? "an " + word : "a " + word;
    /// <summary>“a, b and c” joining; blank items are skipped.</summary>
    private static string Join(IEnumerable<string> items, string conjunction = "and")
    {
        // Blank items are dropped before counting, so input that is all blank yields "". Three
        // items join as "a, b and c", with no comma before the conjunction.
        var list = items.Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return list.Count switch
        {
            0 => "",
            1 => list[0],
            2 => $"{list[0]} {conjunction} {list[1]}",
            _ => string.Join(", ", list.Take(list.Count - 1)) + " " + conjunction + " " + list[^1]
        };
    }

    /// <summary>
    /// Infers sources from whichever filters are non-empty; zone numbers alone are enough to imply
    /// a panel source.
    /// </summary>
    private static List<TriggerSource> Infer(TriggerScope s)
    {
        var list = new List<TriggerSource>();
        if (s.SensorIds.Count > 0 || s.SensorTypes.Count > 0 || s.SensorCategories.Count > 0)
            list.Add(TriggerSource.Sensor);
        if (s.PersonIds.Count > 0) list.Add(TriggerSource.Person);
        if (s.PanelIds.Count > 0 || s.ZoneNumbers.Count > 0) list.Add(TriggerSource.Panel);
        return list;
    }

    /// <summary>
    /// A nature not listed here falls back to its lower-cased enum name.
    /// </summary>
    private static string NatureWord(EventNature n) => n switch
    {
        EventNature.Alarm => "alarm",
        EventNature.Restore => "restore",
        EventNature.Trouble => "trouble",
        EventNature.Status => "status",
        EventNature.OpenClose => "open/close",
        EventNature.Bypass => "bypass",
        EventNature.Test => "test",
        EventNature.Command => "command",
        _ => n.ToString().ToLowerInvariant()
    };
}

/// <summary>Id-to-name lookups for summarising one organisation's rules. Defaults render ids as
/// “sensor #5” so a summary is still readable where no facility data is at hand.</summary>
public sealed class RuleNames
{
    /// <summary>
    /// Each lookup is optional; a lookup that returns null also falls back to the default label,
    /// because ?? applies to its result.
    /// </summary>
    public Func<int, string>? Sensor { get; init; }
    public Func<int, string>? Person { get; init; }
    public Func<int, string>? Geofence { get; init; }
    public Func<int, string>? Site { get; init; }
    public Func<int, string>? Zone { get; init; }
    public Func<int, string>? Schedule { get; init; }
    public Func<int, string>? Profile { get; init; }

    public string ProfileName(int id) => Profile?.Invoke(id) ?? $"profile #{id}";

    public string ScheduleName(int id) => Schedule?.Invoke(id) ?? $"schedule #{id}";

    public string ZoneName(int id) => Zone?.Invoke(id) ?? $"zone #{id}";
    public string SensorName(int id) => Sensor?.Invoke(id) ?? $"sensor #{id}";
    public string PersonName(int id) => Person?.Invoke(id) ?? $"person #{id}";
    public string GeofenceName(int id) => Geofence?.Invoke(id) ?? $"geofence #{id}";
    /// <summary>
    /// Sites are labelled "place" to match the wording of the summary.
    /// </summary>
    public string SiteName(int id) => Site?.Invoke(id) ?? $"place #{id}";

    /// <summary>
    /// A shared instance with no lookups; its properties are init-only, so it cannot be given
    /// lookups after construction.
    /// </summary>
    public static readonly RuleNames None = new();
}
