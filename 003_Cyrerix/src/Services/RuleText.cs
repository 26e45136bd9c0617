/*
 * Builds short display strings for rule trigger scopes, condition nodes and actions. The three
 * public Describe overloads each branch on the concrete node type or action enum and put text
 * together from the shared formatters at the end of the class (Minutes, Seconds, Clock, Num, Join,
 * Cap). Ids are turned into names through an optional RuleNames, which falls back to
 * RuleNames.None when none is passed. No state is kept between calls. A logical group yields only
 * its own operator label, so a caller that wants the whole tree must walk the children itself.
 */
using System.Globalization;
using Cyrerix.Models;
using Cyrerix.Services.Devices;

namespace Cyrerix.Services;

/// <summary>
/// Renders a rule's trigger, logic tree and actions as short plain-English lines
/// for display.
/// </summary>
public static class RuleText
{
    // -------------------------------------------------------------- conditions

    /// <summary>
    /// One line describing any node of the tree. Groups are described by their
    /// operator rather than expanded here, so a tree can be rendered as an outline.
    /// </summary>
    public static string Describe(ConditionNode node, RuleNames? names = null)
    {
        // Every later id lookup calls names, so it is replaced with RuleNames.None here rather
        // than null-checked in each case.
        names ??= RuleNames.None;
        switch (node)
        {
            // Only the group's label is returned. The children are never visited, which keeps the
            // text on one line.
            case LogicalGroup g:
                return DescribeGroup(g);

            case SensorTypeCondition c:
            {
                // Four outcomes come from which lists are empty. Both empty gives "Any sensor
                // type". Only types gives their names. Only categories gives "Category …". Both
                // give "categories / types". Each list goes through Join, so more than three items
                // collapse to two names plus a count.
                return c.Categories.Count == 0 && c.Types.Count == 0
                    ? "Any sensor type"
                    : c.Categories.Count == 0
                        ? Join(c.Types.Select(SensorMeta.GetName))
                    : c.Types.Count == 0
                        ? $"Category {Join(c.Categories.Select(SensorMeta.GetCategoryName))}"
                        : $"{Join(c.Categories.Select(SensorMeta.GetCategoryName))} / {Join(c.Types.Select(SensorMeta.GetName))}";
            }

            case ThresholdCondition c:
                return $"Value {c.Operator.Symbol()} {Num(c.Value)}";

            case ValueRateCondition c:
                return $"Change {c.Operator.Symbol()} {Num(c.Delta)} over {c.OverLastN} readings";

            case SensorStateCondition c:
            {
                // A null SensorId means the condition matches any sensor, and the text says so
                // instead of looking up an id.
                var who = c.SensorId is int id ? names.SensorName(id) : "Any sensor";
                return who + " is " + SensorStates.Label(c.State).ToLowerInvariant();
            }

            case SensorOfflineDurationCondition c:
            {
                var who = c.SensorId is int id ? names.SensorName(id) : "A sensor";
                return who + " offline ≥ " + Minutes(c.MinMinutes);
            }

            case SensorCountCondition c:
            {
                var what = c.Categories.Count == 0 ? "Sensors" : Join(c.Categories.Select(SensorMeta.GetCategoryName));
                return $"{what} {SensorStates.Label(c.State).ToLowerInvariant()} {c.Operator.Symbol()} {c.Value}";
            }

            case ObjectDetectedCondition c:
                return DescribeObjectDetected(c);

            case HistoryCondition c:
                // MustBeAbsent changes both the prefix and the preposition. Absent with 90 minutes
                // reads "No … event in last 1 h 30 min"; present reads "… event within 1 h 30
                // min".
                return (c.MustBeAbsent ? "No " : "") + EventKind(c.Categories, c.Types, c.Natures)
                    + (c.MustBeAbsent ? " in last " : " within ") + Minutes(c.WithinMinutes);

            case EventFrequencyCondition c:
                return $"{EventKind(c.Categories, c.Types, c.Natures)} {c.Operator.Symbol()} {c.Count} in {Minutes(c.WithinMinutes)}";

            case CooldownCondition c:
                return "Not fired in " + Minutes(c.MinMinutes);

            case DailyFireCountCondition c:
                return $"Fired today {c.Operator.Symbol()} {c.Count}";

            case TimeOfDayCondition c:
                return Clock(c.FromMinutes) + " – " + Clock(c.ToMinutes);

            // The sort key ((int)d + 6) % 7 moves enum value 1 to 0 and value 0 to 6. Each day's
            // name is then cut to its first three characters.
            case DayOfWeekCondition c:
                // Monday-first, the way the person reads a week.
                return c.Days.Count == 0 ? "Any day"
                    : Join(c.Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3]));

            case DateRangeCondition c:
                // An interpolated string formats with the current culture, so the month
                // abbreviations follow the user's locale. MonthName below uses the invariant one.
                return $"{c.From:d MMM yyyy} – {c.To:d MMM yyyy}";

            case AnnualPeriodCondition c:
                // MonthName shows "?" for a month outside 1–12, so a bad stored value still
                // renders.
                return $"{c.FromDay} {MonthName(c.FromMonth)} – {c.ToDay} {MonthName(c.ToMonth)} every year";

            case SolarCondition c:
            {
                // Zero leaves no suffix. A positive offset gets "+" and a negative one gets a
                // minus sign with its absolute value, so -15 becomes " −15 min".
                var offset = c.OffsetMinutes == 0 ? "" : $" {(c.OffsetMinutes > 0 ? "+" : "−")}{Math.Abs(c.OffsetMinutes)} min";
                return Cap(c.Operator) + " " + c.Reference + offset;
            }

            case ScheduleCondition c:
            {
                var name = c.ScheduleId is int id ? names.ScheduleName(id) : "A schedule";
                return name + (c.MustBeActive ? " is active" : " is not active");
            }

            case ProfileArmedCondition c:
            {
                // A null ProfileId means the profile or place tied to the triggering sensor, as
                // the fallback text says.
                var who = c.ProfileId is int id ? names.ProfileName(id) : "This sensor's profile or place";
                return who + (c.MustBeArmed ? " is armed" : " is not armed");
            }

            case ActiveIncidentCondition c:
                // The severity suffix appears only when MinSeverity is set.
                return $"Ongoing {c.EventDomain} incident" + (c.MinSeverity is { } s ? $" ≥ {s}" : "");

            case IncidentAgeDurationCondition c:
                // A null domain reads as the article "An", giving "An incident ongoing ≥ …".
                return (c.EventDomain ?? "An") + " incident ongoing ≥ " + Minutes(c.MinMinutes);

            case IncidentConfidenceCondition c:
                return DomainLabel(c.EventDomain) + " incident confidence ≥ " + DisplayHelpers.Confidence(c.MinConfidence).Short;

            case PersonStateCondition c:
            {
                var who = c.PersonId is int id ? names.PersonName(id) : "Any person";
                return who + " " + PersonStates.Label(c.State).ToLowerInvariant();
            }

            case PersonStationaryCondition c:
            {
                var who = c.PersonId is int id ? names.PersonName(id) : "A person";
                return who + " not moving ≥ " + Minutes(c.MinMinutes);
            }

            case PersonLastSeenCondition c:
            {
                var who = c.PersonId is int id ? names.PersonName(id) : "A person";
                return who + " silent ≥ " + Minutes(c.OlderThanMinutes);
            }

            case GeofenceCondition c:
            {
                var who = c.PersonId is int id ? names.PersonName(id) : "Person";
                var where = c.GeofenceId is int gid ? names.GeofenceName(gid) : "a geofence";
                return who + (c.MustBeInside ? " inside " : " outside ") + where;
            }

            case VariableCondition c:
                // Three outcomes. An empty key gives "(unset)", a null EqualsValue tests presence
                // only, and anything else tests equality.
                return string.IsNullOrEmpty(c.Key)
                    ? "Variable (unset)"
                    : c.EqualsValue is null ? c.Key + " is set" : c.Key + " = " + c.EqualsValue;

            case VariableThresholdCondition c:
                return $"{(string.IsNullOrEmpty(c.Key) ? "variable" : c.Key)} {c.Operator.Symbol()} {Num(c.Value)}";

            default:
                // Node types without a case still show something: their CLR type name.
                return node.GetType().Name;
        }
    }

    // ---------------------------------------------------------------- triggers

    /// <summary>
    /// One line describing what a rule listens to: a schedule edge, an arming
    /// change, a holding condition, or events from sensors, people and panels.
    /// </summary>
    public static string Describe(TriggerScope? scope, RuleNames? names = null)
    {
        names ??= RuleNames.None;
        // A null scope and an empty scope both mean the rule reacts to everything.
        if (scope is null || scope.IsEmpty) return "Any event";
        // The checks run in a fixed order and the first match returns. Schedule beats arming, and
        // arming beats WhenConditionHolds, so a scope with more than one flag is described by the
        // first.
        if (scope.IsScheduleTrigger) return Cap(ScheduleTrigger(scope, names));
        if (scope.IsArmingTrigger) return Cap(ArmingTrigger(scope, names));
        if (scope.WhenConditionHolds) return "A condition holds";

        var parts = new List<string>();
        // Explicit Sources win. Otherwise the sources are inferred from which id or type filters
        // are filled in.
        var sources = scope.Sources.Count > 0 ? scope.Sources : InferSources(scope);

        // The sensor part is also added when no source was found. A scope with only Natures set
        // reads, for example, "Any sensor reports open/close".
        if (sources.Contains(TriggerSource.Sensor) || sources.Count == 0)
        {
            // Filters are tried from most to least specific: ids, then types, then categories. The
            // first non-empty one is shown.
            var sensors = scope.SensorIds.Count > 0
                ? Join(scope.SensorIds.Select(names.SensorName))
                : scope.SensorTypes.Count > 0
                    ? Join(scope.SensorTypes.Select(SensorMeta.GetName)) + " sensors"
                : scope.SensorCategories.Count > 0
                    ? Join(scope.SensorCategories.Select(SensorMeta.GetCategoryName)).ToLowerInvariant() + " sensors"
                    : "any sensor";
            parts.Add(sensors);
        }

        if (sources.Contains(TriggerSource.Person))
        {
            parts.Add(scope.PersonIds.Count > 0 ? Join(scope.PersonIds.Select(names.PersonName)) : "any person");
        }

        if (sources.Contains(TriggerSource.Panel))
        {
            // Panels appear as "#id" numbers rather than looked-up names, and zone numbers are
            // appended after them.
            var panel = scope.PanelIds.Count > 0
                ? "panel " + Join(scope.PanelIds.Select(id => "#" + id.ToString()))
                : "any alarm panel";
            if (scope.ZoneNumbers.Count > 0)
            {
                panel += " zone " + Join(scope.ZoneNumbers.Select(z => z.ToString()));
            }
            parts.Add(panel);
        }

        // Sources are joined with " or ", e.g. "Front door or any person reports".
        var text = string.Join(" or ", parts);
        if (scope.Natures.Count > 0)
        {
            // OpenClose is spelled "open/close". Any other nature is shown as its lower-cased enum
            // name.
            text += " reports " + Join(scope.Natures.Select(n =>
                n == EventNature.OpenClose ? "open/close" : n.ToString().ToLowerInvariant()));
        }
        else
        {
            text += " reports";
        }

        if (scope.EventTypes.Count > 0)
        {
            // Unlike Join, this lists every event type without truncating.
            text += " (" + string.Join(" or ", scope.EventTypes.Select(EventTypeLabel)) + ")";
        }
        // Cap raises only the first character, so names later in the sentence keep their case.
        return Cap(text);
    }

    public static string ScheduleTrigger(TriggerScope scope, RuleNames names)
    {
        // Schedule names are joined with " or " and never truncated.
        var which = scope.ScheduleIds.Count == 0
            ? "a schedule"
            : string.Join(" or ", scope.ScheduleIds.Select(names.ScheduleName));
        // The verb agrees with the subject, so two schedules listening to End read "A or B end".
        var plural = scope.ScheduleIds.Count > 1;
        var onStart = scope.ListensTo(ScheduleEdge.Start);
        var onEnd = scope.ListensTo(ScheduleEdge.End);
        // When neither edge is listened to, the text falls back to the start phrasing.
        var verb = (onStart, onEnd) switch
        {
            (true, true) => plural ? "start or end" : "starts or ends",
            (false, true) => plural ? "end" : "ends",
            _ => plural ? "start" : "starts",
        };
        return which + " " + verb;
    }

    public static string ArmingTrigger(TriggerScope scope, RuleNames names)
    {
        var which = scope.ProfileIds.Count == 0
            ? "a profile"
            : string.Join(" or ", scope.ProfileIds.Select(names.ProfileName));
        // An empty EventTypes keeps every arming type. Otherwise only the arming types named in
        // the scope are kept, matched case-insensitively.
        var types = TriggerScope.ArmingEventTypes
            .Where(t => scope.EventTypes.Count == 0 || scope.EventTypes.Contains(t, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // A lone refusal gets its own phrasing, because "is refused" would read oddly after a
        // profile name.
        if (types.Count == 1 && types[0] == "ArmRefused")
        {
            return "arming " + which + " is refused";
        }

        // Any type other than armed or disarmed is worded "refused".
        var verbs = types.Select(t => t switch
        {
            "ProfileArmed" => "armed",
            "ProfileDisarmed" => "disarmed",
            _ => "refused",
        }).ToList();
        // Two or more verbs join as "armed, disarmed or refused", with no comma before "or".
        var what = verbs.Count <= 1
            ? string.Join("", verbs)
            : string.Join(", ", verbs.Take(verbs.Count - 1)) + " or " + verbs[^1];
        // The verb is plural only when more than one profile id is named.
        return $"{which} {(scope.ProfileIds.Count > 1 ? "are" : "is")} {what}";
    }

    /// <summary>
    /// Sources are added in the order Sensor, Person, Panel. A zone number alone is enough to imply
    /// Panel.
    /// </summary>
    private static List<TriggerSource> InferSources(TriggerScope scope)
    {
        var sources = new List<TriggerSource>();
        if (scope.SensorIds.Count > 0 || scope.SensorTypes.Count > 0 || scope.SensorCategories.Count > 0)
        {
            sources.Add(TriggerSource.Sensor);
        }
        if (scope.PersonIds.Count > 0)
        {
            sources.Add(TriggerSource.Person);
        }
        if (scope.PanelIds.Count > 0 || scope.ZoneNumbers.Count > 0)
        {
            sources.Add(TriggerSource.Panel);
        }
        return sources;
    }

    /// <summary>
    /// Renders an object-detection condition: the detected kinds, the minimum
    /// score and, when any are set, the regions it is limited to.
    /// </summary>
    public static string DescribeObjectDetected(ObjectDetectedCondition od)
    {
        // Each group renders as its noun.
        var nouns = DetectionGroups.Normalise(od.Groups).Select(DetectionGroups.Noun).ToList();

        // Drops blank entries, trims the rest and removes case-insensitive duplicates. Distinct
        // keeps the first spelling it meets.
        static List<string> Names(IEnumerable<string> list) => list
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Unlike Join, this joins with "or". Callers pass only non-empty lists.
        // ["person","car","dog"] gives "person, car or dog"; five items give "person, car +3".
        static string OrJoin(List<string> list) => list.Count switch
        {
            1 => list[0],
            <= 3 => string.Join(", ", list.Take(list.Count - 1)) + " or " + list[^1],

            // More than three shows the first two and counts the rest.
            _ => $"{list[0]}, {list[1]} +{list.Count - 2}",
        };

        // The article follows only the first noun. ["animal","person"] reads "An animal or
        // person".
        var objects = nouns.Count == 0 ? "An object" : Cap(IndefiniteArticle(nouns[0])) + " " + OrJoin(nouns);
        var text = objects + " is detected (≥ " + Percent(od.MinScore) + ")";

        var regions = Names(od.Regions);
        if (regions.Count > 0)
        {
            // The word "region" takes the plural form when more than one distinct region name
            // remains.
            text += (regions.Count == 1 ? " in region " : " in regions ") + OrJoin(regions);
        }
        return text;
    }

    /// <summary>
    /// A non-finite score shows as "0%". Math.Round uses banker's rounding by default, so 0.125
    /// becomes 12.5 and then "12%", and 0.8 becomes "80%".
    /// </summary>
    public static string Percent(double score) =>
        (Math.Round(double.IsFinite(score) ? score * 100.0 : 0)).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The choice rests on the first letter being a vowel, so the word must be non-empty.
    /// </summary>
    private static string IndefiniteArticle(string word) => "aeiouAEIOU".Contains(word[0]) ? "an" : "a";

    public static string DescribeGroup(LogicalGroup g)
    {
        // The operator is normalised first, so the cases below compare against canonical
        // spellings.
        var op = LogicalOperators.Normalize(g.Operator);
        // For counting operators, every "N" in the label is replaced by g.N, or by 1 when N is
        // unset. SEQUENCE defaults to a 60 s window and DEBOUNCE to 30 s when WindowSeconds is
        // null.
        return op switch
        {
            "AT_LEAST" or "AT_MOST" or "EXACTLY"
                => LogicalOperators.Label(op).Replace("N", (g.N ?? 1).ToString(CultureInfo.InvariantCulture)),
            "SEQUENCE" => "In sequence within " + Seconds(g.WindowSeconds ?? 60),
            "DEBOUNCE" => "Sustained for " + Seconds(g.WindowSeconds ?? 30),
            _ => LogicalOperators.Label(op),
        };
    }

    // ----------------------------------------------------------------- actions

    public static string Describe(RuleActionItem action, RuleNames? names = null)
    {
        names ??= RuleNames.None;
        switch (action.ActionType)
        {
            case ActionType.CreateIncident:
            {
                // Each case reads the config type that matches its ActionType.
                var c = action.GetConfig<CreateIncidentConfig>();
                var parts = new List<string> { "Create incident" };
                // Medium is the severity assumed when none is named, so it is left out of the
                // text.
                if (c.Severity is { } s && s != IncidentSeverity.Medium) parts[0] = $"Create {s} incident";
                // The confidence is added after a comma, e.g. "Create High incident,
                // <confidence>".
                if (c.InitialConfidence is { } cf) parts.Add(DisplayHelpers.Confidence(cf).Short);
                return string.Join(", ", parts);
            }

            case ActionType.EmailNotification:
            {
                var c = action.GetConfig<EmailActionConfig>();
                // Only the first address is shown. With three recipients this reads "Email first@…
                // +2".
                return c.To.Count switch
                {
                    0 => "Email (no recipients)",
                    1 => "Email " + c.To[0],
                    _ => $"Email {c.To[0]} +{c.To.Count - 1}",
                };
            }

            case ActionType.WebhookCall:
            {
                var c = action.GetConfig<WebhookActionConfig>();
                // Only the upper-cased method and the URL's host are shown, so the path and query
                // never reach the summary.
                return string.IsNullOrWhiteSpace(c.Url)
                    ? "Webhook (no URL)"
                    : c.Method.ToUpperInvariant() + " " + Host(c.Url);
            }

            case ActionType.SmsNotification:
            {
                var c = action.GetConfig<SmsActionConfig>();
                // SMS shows a count of numbers, never the numbers themselves.
                return c.To.Count == 0 ? "SMS (no recipients)" : $"SMS to {c.To.Count} number{(c.To.Count == 1 ? "" : "s")}";
            }

            case ActionType.SetVariable:
            {
                var c = action.GetConfig<SetVariableConfig>();
                if (string.IsNullOrWhiteSpace(c.Key)) return "Set variable (unset)";
                // Increment renders as "+="; any other operation renders as plain assignment.
                var op = c.Operation == VariableOperation.Increment ? $"{c.Key} += {c.Value}" : $"{c.Key} = {c.Value}";
                // The TTL suffix appears only when TtlMinutes is set, e.g. " for 2 h".
                return op + (c.TtlMinutes is int t ? " for " + Minutes(t) : "");
            }

            case ActionType.ClearVariable:
            {
                var c = action.GetConfig<ClearVariableConfig>();
                return string.IsNullOrWhiteSpace(c.Key) ? "Clear variable (unset)" : "Clear " + c.Key;
            }

            case ActionType.SuppressIncident:
                // No config is read; suppression is worded as resolving the incident.
                return "Resolve incident";

            case ActionType.EscalateIncident:
            {
                // Render only the targets that are set, so an unchanged one never
                // reads as a claim.
                var c = action.GetConfig<EscalateIncidentConfig>();
                var parts = new List<string>();
                if (c.Severity is { } s) parts.Add($"severity ≥ {s}");
                if (c.Confidence is { } cf) parts.Add("confidence ≥ " + DisplayHelpers.Confidence(cf).Short);
                // With no target set, the text says so rather than printing an empty "Escalate
                // to".
                return parts.Count == 0 ? "Escalate (no change set)" : "Escalate to " + string.Join(", ", parts);
            }

            case ActionType.ArmZone:
            case ActionType.DisarmZone:
            {
                var c = action.GetConfig<ZoneControlConfig>();
                // Arm and disarm share one config type; only the verb differs.
                var what = action.ActionType == ActionType.ArmZone ? "Arm" : "Disarm";
                return string.IsNullOrWhiteSpace(c.Url) ? $"{what} zone (no URL)" : $"{what} via " + Host(c.Url);
            }

            case ActionType.ArmPlace:
            case ActionType.DisarmPlace:
            {
                var c = action.GetConfig<ArmPlaceConfig>();
                var what = action.ActionType == ActionType.ArmPlace ? "Arm" : "Disarm";
                // Without a profile id there is nothing to name, so the text flags that.
                return c.ProfileId is int id ? $"{what} {names.ProfileName(id)}" : $"{what} place (no profile)";
            }

            case ActionType.DeviceCommand:
            {
                var c = action.GetConfig<DeviceCommandConfig>();
                // The command wording comes from DeviceControlService; this case adds only the
                // target and the revert time.
                var what = DeviceControlService.Describe(c.Command, c.Args);
                // SiteOutputs needs an output type. ZoneOutputs needs a zone, and its output type
                // is optional, defaulting to "output". Any other target is treated as one sensor
                // id.
                var on = c.Target switch
                {
                    DeviceCommandTarget.SiteOutputs => c.OutputType is { } pt
                        ? $"every {SensorMeta.GetName(pt)} at the place"
                        : "(no output kind)",
                    DeviceCommandTarget.ZoneOutputs => c.ZoneId is int z
                        ? "every " + (c.OutputType is { } zt ? SensorMeta.GetName(zt) : "output")
                          + " in zone " + names.ZoneName(z)
                        : "(no zone)",
                    _ => c.SensorId is int devId ? names.SensorName(devId) : "(no output)",
                };
                // A revert time adds " for …", using the seconds formatting below.
                var revert = c.RevertAfterSeconds is int r ? $" for {Seconds(r)}" : "";
                return $"{what}: {on}{revert}";
            }

            default:
                // Action types without a case fall back to their enum name.
                return action.ActionType.ToString();
        }
    }

    // -------------------------------------------------------------- primitives

    public static string Minutes(int m) => m switch
    {
        < 60 => $"{m} min",
        _ when m % (60 * 24) == 0 => $"{m / (60 * 24)} d",
        _ when m % 60 == 0 => $"{m / 60} h",
        _ => $"{m / 60} h {m % 60} min",
    };

    /// <summary>
    /// Under a minute shows seconds, and uneven minutes show "min s", so 125 becomes "2 min 5 s".
    /// Whole minutes go to Minutes, which uses days when divisible by 1440 and hours when divisible
    /// by 60. So 86400 becomes "1 d" and 5400 becomes "1 h 30 min".
    /// </summary>
    public static string Seconds(int s) => s switch
    {
        < 60 => $"{s} s",
        _ when s % 60 != 0 => $"{s / 60} min {s % 60} s",
        _ => Minutes(s / 60),
    };

    public static string Clock(int minutes)
    {
        // Wraps any value, including negatives, into 0–1439. -30 becomes 1410 ("23:30") and 1500
        // becomes 60 ("01:00").
        minutes = ((minutes % 1440) + 1440) % 1440;
        return $@"{minutes / 60:00}:{minutes % 60:00}";
    }

    /// <summary>
    /// At most three decimals, with trailing zeros dropped and the invariant culture used. 2.50
    /// gives "2.5" and 1.23456 gives "1.235".
    /// </summary>
    public static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Month abbreviations are invariant here, whatever the user's culture.
    /// </summary>
    private static string MonthName(int m) =>
        m is < 1 or > 12 ? "?" : CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m);

    /// <summary>
    /// Phrases an event type for display: <c>ThresholdExceeded</c> reads as a
    /// limit being exceeded; any other type is shown as it is.
    /// </summary>
    public static string EventTypeLabel(string eventType) =>
        string.Equals(eventType, "ThresholdExceeded", StringComparison.OrdinalIgnoreCase)
            ? "limit exceeded"
            : eventType;

    /// <summary>
    /// Null or empty strings are returned unchanged; otherwise only the first character is
    /// upper-cased.
    /// </summary>
    private static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Lists up to three names; a longer list shows the first two and counts the
    /// rest.
    /// </summary>
    private static string Join(IEnumerable<string> items)
    {
        // The sequence is materialised once, so it is enumerated a single time. Five items give
        // "a, b +3". Up to three are comma-joined with no "or".
        var list = items.ToList();
        return list.Count > 3
            ? $"{list[0]}, {list[1]} +{list.Count - 2}"
            : string.Join(", ", list);
    }

    private static string EventKind(List<SensorCategory> cats, List<SensorType> types,
                                    List<EventNature> natures)
    {
        // When both categories and types are set, only the types are named and the categories are
        // dropped.
        var kind = cats.Count == 0 && types.Count == 0
            ? "event"
            : cats.Count == 0
                ? Join(types.Select(SensorMeta.GetName)) + " event"
                : types.Count == 0
                    ? Join(cats.Select(SensorMeta.GetCategoryName)) + " event"
                    : Join(types.Select(SensorMeta.GetName)) + " event";
        if (natures.Count > 0)
        {
            // Natures go in front as lower-cased enum names, joined the same way as the kinds.
            kind = Join(natures.Select(n => n.ToString().ToLowerInvariant())) + " " + kind;
        }
        return kind;
    }

    /// <summary>
    /// A string that does not parse as an absolute URI is shown as it is.
    /// </summary>
    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;

    /// <summary>
    /// A null domain reads as "An", so the text still forms a sentence.
    /// </summary>
    internal static string DomainLabel(string? domain) => domain ?? "An";
}
