using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// One row of the rule editor’s condition list: either a single condition, or an “any of” group
/// (several alternative conditions that match together, shown as one row).
/// </summary>
public sealed class RuleFormRow
{
    /// <summary>
    /// The key is fresh for each row instance and is not stored with the rule, so it only
    /// identifies a row within the current form.
    /// </summary>
    public string Key { get; } = Guid.NewGuid().ToString("N");
    public ConditionNode? Leaf { get; set; }
    public List<ConditionNode> AnyOf { get; } = new();

    /// <summary>
    /// A row with no single leaf always counts as an "any of" row, including a row whose group is
    /// still empty.
    /// </summary>
    public bool IsAnyOf => Leaf is null;

    public static RuleFormRow Single(ConditionNode leaf) => new() { Leaf = leaf };

    public static RuleFormRow Any(IEnumerable<ConditionNode> leaves)
    {
        var row = new RuleFormRow();
        row.AnyOf.AddRange(leaves);
        return row;
    }
}

/// <summary>
/// The rule editor’s working copy, shared by the blazor form and the recipe wizard: the trigger
/// scope, the editor’s condition rows and the two action lists. The scope is stored as it came in:
/// it covers shapes the flat editor cannot express too (its conditions stay empty then, and the
/// trigger summary names the scope instead).
/// </summary>
public sealed class RuleFormModel
{
    public TriggerScope Scope { get; set; } = new();
    public List<RuleFormRow> Conditions { get; } = new();
    public List<RuleActionItem> Then { get; } = new();
    public List<RuleActionItem> Else { get; } = new();

    /// <summary>
    /// The condition the rows describe: lone rows stand for themselves, an “any of” row becomes an OR
    /// group, several rows AND together. Empty rows (no conditions yet) are dropped rather than stored
    /// as nameless leaves.
    /// </summary>
    public ConditionNode? ToCondition()
    {
        var nodes = new List<ConditionNode>();
        foreach (var row in Conditions)
        {
            if (row.Leaf is not null)
            {
                nodes.Add(row.Leaf);
            }
            else if (row.AnyOf.Count == 1)
            {
                // An "any of" row with one condition is stored as that plain condition rather than
                // as an OR group of one.
                nodes.Add(row.AnyOf[0]);
            }
            else if (row.AnyOf.Count > 1)
            {
                nodes.Add(new LogicalGroup { Operator = "OR", Nodes = row.AnyOf.ToList() });
            }
        }

        return nodes.Count switch
        {
            0 => null,
            1 => nodes[0],
            _ => new LogicalGroup { Operator = "AND", Nodes = nodes }
        };
    }

    /// <summary>
    /// Why a condition does not fit the editor's rows (a single leaf, an OR group of leaves, or an AND
    /// of leaves and such OR groups), or null when it fits.
    /// </summary>
    public static string? FormShapeProblem(ConditionNode? condition)
    {
        // A single leaf, or a missing condition, always fits the rows.
        if (condition is not LogicalGroup group)
        {
            return null;
        }

        // The operator is normalized before it is compared, so the checks below only ever see the
        // forms "OR" and "AND".
        var groupOperator = LogicalOperators.Normalize(group.Operator);
        if (groupOperator == "OR")
        {
            // A top-level OR becomes one "any of" row, so it may hold leaves only.
            return group.Nodes.Any(n => n is LogicalGroup) ? "nested groups inside an 'any of' group" : null;
        }

        if (groupOperator != "AND")
        {
            // Any operator other than AND or OR is refused, because rows can only express those
            // two.
            return $"the {LogicalOperators.Label(groupOperator)} ({groupOperator}) operator";
        }

        foreach (var child in group.Nodes)
        {
            if (child is not LogicalGroup innerGroup)
            {
                continue;
            }

            var innerOperator = LogicalOperators.Normalize(innerGroup.Operator);
            // Inside an AND, each nested group must be an OR, because that becomes an "any of"
            // row.
            if (innerOperator != "OR")
            {
                return $"a nested {LogicalOperators.Label(innerOperator)} ({innerOperator}) group";
            }

            if (innerGroup.Nodes.Any(n => n is LogicalGroup))
            {
                return "groups nested more than one level deep";
            }
        }

        return null;
    }

    /// <summary>
    /// A form model for a scope, condition and actions, or the reason the condition needs another tool.
    /// A rule whose condition needs a timer but reads no event, and whose scope is not already of the
    /// "When a condition holds", schedule or "A timer set by an action" kind, is switched to start when
    /// its condition holds.
    /// </summary>
    public static bool TryFrom(TriggerScope? scope, ConditionNode? condition, IEnumerable<RuleActionItem> then, IEnumerable<RuleActionItem> otherwise, out RuleFormModel model, out string? reason)
    {
        // The model is filled with scope and actions before the shape check, so callers still get
        // them when the condition is refused; From relies on this.
        model = new RuleFormModel { Scope = scope ?? new TriggerScope() };
        model.Then.AddRange(then ?? []);
        model.Else.AddRange(otherwise ?? []);
        reason = FormShapeProblem(condition);
        if (reason is not null)
        {
            return false;
        }

        // The switch applies only when a timer is needed and the condition reads no event. Scopes
        // that already start on a held condition, a schedule or an arming change are left
        // alone.
        if (model.Scope.Kind is not (TriggerKind.Condition or TriggerKind.Schedule or TriggerKind.Arming)
            && RuleAnalysis.NeedsTimer(condition, model.Scope) && !RuleAnalysis.EventLeaves(condition).Any())
        {
            model.Scope.WhenConditionHolds = true;
        }

        switch (condition)
        {
            case LogicalGroup group when LogicalOperators.Normalize(group.Operator) == "OR":
                model.Conditions.Add(RuleFormRow.Any(group.Nodes));
                break;
            case LogicalGroup group:
                foreach (var child in group.Nodes)
                {
                    // FormShapeProblem has already limited nested groups to OR groups of leaves,
                    // so every inner group here maps to one "any of" row.
                    model.Conditions.Add(child is LogicalGroup inner ? RuleFormRow.Any(inner.Nodes) : RuleFormRow.Single(child));
                }

                break;
            // A null condition adds no rows.
            case not null:
                model.Conditions.Add(RuleFormRow.Single(condition));
                break;
        }

        return true;
    }

    /// <summary>
    /// The editor model of a stored rule, trigger scope included. The condition keeps its exact shape,
    /// so a given stored rule always produces the same form rows and saving without edits writes back
    /// the same condition. Shapes TryFrom refuses arrive with their scope and actions but without
    /// condition rows; saving one of those by hand without changes would drop its condition.
    /// </summary>
    public static RuleFormModel From(Rule rule)
    {
        // The reason is discarded: a refused shape still yields scope and actions but no condition
        // rows.
        _ = TryFrom(rule.GetTriggerScope(), rule.GetCondition(), rule.GetThenActions(), rule.GetElseActions(), out var model, out _);
        return model;
    }

    /// <summary>
    /// Writes the scope, the condition the rows describe and both action lists back into the rule.
    /// </summary>
    public void ApplyTo(Rule rule)
    {
        rule.SetTriggerScope(Scope);
        // A model with no usable rows writes a null condition.
        rule.SetCondition(ToCondition());
        rule.SetThenActions(Then);
        rule.SetElseActions(Else);
    }
}

/// <summary>
/// What the rule editor checks before saving, phrased as the messages it shows. Both the blazor
/// form and the recipe wizard hand in the same working model — the wizard builds one from its
/// template, the editor from the form — so a rule cannot pass one editor and end up broken in the other.
/// </summary>
public static class RuleValidation
{
    /// <summary>
    /// Lowest minimum confidence the Object detected condition accepts: 1%. A finite score of
    /// less than that typed into the field must come back as a validation message like any other
    /// out-of-range value, never be silently raised to 1% before the editor ever sees it.
    /// </summary>
    public const double MinObjectScore = 0.01;

    public static List<string> Validate(string? name, RuleFormModel model)
    {
        var messages = new List<string>();
        if (string.IsNullOrWhiteSpace(name))
        {
            messages.Add("Give the rule a name.");
        }

        // Else actions alone are enough to pass this check.
        if (model.Then.Count == 0 && model.Else.Count == 0)
        {
            messages.Add("Add at least one action: a rule without actions does nothing.");
        }

        foreach (var row in model.Conditions)
        {
            if (row.IsAnyOf && row.AnyOf.Count == 0)
            {
                messages.Add("An 'any of' group has no conditions; add one or remove the group.");
            }

            // Every row is checked at the leaf level, whether it is a single condition or an "any
            // of" group.
            foreach (var leaf in row.Leaf is not null ? [row.Leaf] : row.AnyOf)
            {
                messages.AddRange(ValidateCondition(leaf));
            }
        }

        foreach (var action in model.Then.Concat(model.Else))
        {
            messages.AddRange(ValidateAction(action));
        }

        // The scope is checked against the condition the rows will actually save, after empty rows
        // are dropped and single-item groups are collapsed.
        messages.AddRange(ValidateScope(model.Scope, model.ToCondition()));

        // Several leaves can raise the same message, so duplicates are removed while the
        // first-seen order is kept.
        return messages.Distinct().ToList();
    }

    /// <summary>
    /// Rule-level scope checks that need the whole model: whether the condition reads the event
    /// that starts a scope which provides none, and for arming and schedule triggers, whether they
    /// also listen to sources that never start them.
    /// </summary>
    public static IEnumerable<string> ValidateScope(TriggerScope? scope, ConditionNode? condition)
    {
        // Schedule triggers are excluded from this check and the arming check below, so they
        // always reach the schedule checks at the end.
        if (scope is not null && scope.WhenConditionHolds && !scope.IsScheduleTrigger)
        {
            // A check of the current state, not a switch watch: there is no stored on-transition
            // value to compare against, so an event leaf in the condition would silently never fire.
            foreach (var leaf in RuleAnalysis.EventLeaves(condition))
            {
                yield return $"The condition \"{RuleText.Describe(leaf)}\" reads an incoming event, which a rule that starts when a condition holds does not have; remove it or start the rule on an event.";
            }
        }
        else if (scope is not null && scope.IsArmingTrigger && !scope.IsScheduleTrigger)
        {
            // An arming trigger may list no source other than Arming and no filter at all, not
            // even schedules.
            if (scope.Sources.Any(s => s != TriggerSource.Arming) || scope.SensorCategories.Count > 0 || scope.SensorTypes.Count > 0 || scope.SensorIds.Count > 0 || scope.PersonIds.Count > 0
                || scope.PanelIds.Count > 0 || scope.ZoneNumbers.Count > 0 || scope.Natures.Count > 0 || scope.ScheduleIds.Count > 0)
            {
                yield return "An arming trigger cannot also listen to sensors, people, alarm panels or schedules: the rule never starts on their events.";
            }

            // Event type names are compared without regard to case.
            if (scope.EventTypes.Any(t => !TriggerScope.ArmingEventTypes.Contains(t, StringComparer.OrdinalIgnoreCase)))
            {
                yield return "An arming trigger listens to a profile being armed, disarmed or refused, nothing else.";
            }

            foreach (var leaf in RuleAnalysis.EventLeaves(condition))
            {
                yield return $"The condition \"{RuleText.Describe(leaf)}\" reads an incoming event, which an arming change does not have; remove it or start the rule on an event.";
            }
        }
        else if (scope is not null)
        {
            // Only schedule triggers are checked here: other scopes start on an event the
            // condition can read.
            if (!scope.IsScheduleTrigger)
            {
                yield break;
            }

            if (scope.ScheduleIds.Count == 0)
            {
                yield return "The Schedule trigger needs a schedule; the rule never starts without one.";
            }

            // Unlike the arming check, schedule IDs are allowed here, since a schedule trigger
            // needs them. Event types are not.
            if (scope.Sources.Any(s => s != TriggerSource.Schedule) || scope.SensorCategories.Count > 0 || scope.SensorTypes.Count > 0 || scope.SensorIds.Count > 0 || scope.PersonIds.Count > 0
                || scope.PanelIds.Count > 0 || scope.ZoneNumbers.Count > 0 || scope.Natures.Count > 0 || scope.EventTypes.Count > 0)
            {
                yield return "A schedule trigger cannot also listen to sensors, people or alarm panels: the rule never starts on their events.";
            }

            foreach (var leaf in RuleAnalysis.EventLeaves(condition))
            {
                yield return $"The condition \"{RuleText.Describe(leaf)}\" reads an incoming event, which a schedule switch does not have; remove it or start the rule on an event.";
            }
        }
    }

    /// <summary>
    /// Range and reference checks for one condition; groups are checked child by child.
    /// </summary>
    public static IEnumerable<string> ValidateCondition(ConditionNode leaf)
    {
        switch (leaf)
        {
            case VariableCondition variable:
                if (string.IsNullOrWhiteSpace(variable.Key))
                {
                    yield return "The Variable condition needs a variable name.";
                }

                break;
            case VariableThresholdCondition variable:
                if (string.IsNullOrWhiteSpace(variable.Key))
                {
                    yield return "The Variable number condition needs a variable name.";
                }

                break;
            case GeofenceCondition geofence when geofence.GeofenceId is null:
                yield return "The Geofence condition needs a geofence.";
                break;
            case ScheduleCondition schedule when schedule.ScheduleId is null:
                yield return "The Schedule condition needs a schedule.";
                break;
            // A range where From equals To is accepted; only a range whose end comes before its
            // start is rejected.
            case DateRangeCondition range when range.To < range.From:
                yield return "The Date range ends before it starts.";
                break;
            // A window whose From is later than its To is not rejected here.
            case TimeOfDayCondition window when window.FromMinutes == window.ToMinutes:
                // From equal to To is an empty window: saving one would only produce a rule that
                // can never fire.
                yield return "The Time of day window is empty (From equals To).";
                break;
            case ObjectDetectedCondition detected:
                foreach (var message in ValidateObjectDetected(detected))
                {
                    yield return message;
                }

                break;
            case LogicalGroup group:
                foreach (var child in group.Nodes)
                {
                    foreach (var message in ValidateCondition(child))
                    {
                        yield return message;
                    }
                }

                break;
        }
    }

    internal static IEnumerable<string> ValidateObjectDetected(ObjectDetectedCondition o)
    {
        // A NaN score fails every < / > comparison, so the range check alone would let it
        // through and the rule would save and then never match: reject non-finite scores too.
        if (!double.IsFinite(o.MinScore) || o.MinScore < MinObjectScore || o.MinScore > 1)
        {
            yield return "The Object detected condition needs a minimum confidence from 1% to 100%.";
        }

        // This catches numeric group values that fall outside the enum's defined members.
        if (o.Groups.Any(g => !Enum.IsDefined(g)))
        {
            yield return "The Object detected condition can only watch people, vehicles and animals.";
        }

        if (o.Regions.Any(string.IsNullOrWhiteSpace))
        {
            yield return "The Object detected condition has an empty region name.";
        }
    }

    /// <summary>
    /// Checks for the Operate device action: a target that names what to operate, a known command,
    /// and settings that fit the kind of output.
    /// </summary>
    internal static IEnumerable<string> ValidateDeviceCommand(DeviceCommandConfig c)
    {
        if (c.Target == DeviceCommandTarget.Sensor && c.SensorId is null)
        {
            yield return "The Operate device action needs an output.";
        }

        if (c.Target == DeviceCommandTarget.SiteOutputs && (c.OutputType is not { } pinnedOutputType || !OutputCatalog.IsOutput(pinnedOutputType)))
        {
            yield return "The Operate device action needs the kind of output to operate at the place.";
        }

        if (c.Target == DeviceCommandTarget.ZoneOutputs)
        {
            if (c.ZoneId is null)
            {
                yield return "The Operate device action needs the zone to operate.";
            }

            // A missing kind of output is allowed here, meaning every output of the zone; only an
            // unknown kind is rejected.
            if (c.OutputType is { } filterType && !OutputCatalog.IsOutput(filterType))
            {
                yield return "The Operate device action needs a kind of output, or none for every output of the zone.";
            }
        }

        if (!OutputCommands.All.Contains(c.Command, StringComparer.Ordinal))
        {
            // One message: the checks below all key off the command, so on a typo they would
            // only repeat the same mistake.
            yield return $"The Operate device action has an unknown command “{c.Command}”.";
            yield break;
        }

        // The settings are checked only when the pinned kind of output resolves. A single output
        // at a place has no kind to check them against here.
        if ((c.Target is DeviceCommandTarget.SiteOutputs or DeviceCommandTarget.ZoneOutputs)
            && c.OutputType is { } argsOutputType && OutputCatalog.Resolve(argsOutputType, (OutputSpec?)null) is { } resolvedOutput)
        {
            // The command's own settings (a level from 0 to 100, a colour temperature, …):
            // pre-validating them here means a rule cannot be saved whose first run then fails.
            var argsError = resolvedOutput.Validate(c.Command, c.Args);
            if (argsError is not null && !argsError.Ok)
            {
                yield return $"Operate device: {argsError.Error}";
            }
        }

        // Without a kind of output the command's own settings have nothing to be checked against,
        // so only the plain commands work, since only they do on any output.
        if (c.Target == DeviceCommandTarget.ZoneOutputs && c.OutputType is null && !OutputCommands.IsPlain(c.Command))
        {
            yield return $"Operate device: choose a kind of output to “{OutputCommands.Label(c.Command)}”, or use a command without settings (turn on, turn off, lock …).";
        }

        if (c.RevertAfterSeconds is { } revert)
        {
            // The revert delay must lie within a day, and only commands with a state to go back
            // to can be undone.
            if (revert is < 1 or > 86_400)
            {
                yield return "Operate device: “for” must be between 1 second and 24 hours.";
            }
            else if (!ResolvedOutput.CanRevert(c.Command))
            {
                yield return $"Operate device: “{OutputCommands.Label(c.Command)}” cannot be undone automatically.";
            }
        }
    }

    public static IEnumerable<string> ValidateAction(RuleActionItem a)
    {
        switch (a.ActionType)
        {
            case ActionType.EmailNotification:
                if (a.GetConfig<EmailActionConfig>().To.Count == 0)
                {
                    yield return "The Email action has no recipients.";
                }

                break;
            case ActionType.WebhookCall:
                var url = a.GetConfig<WebhookActionConfig>().Url;
                // The URL is trimmed before parsing, as MaskUrl does. The scheme match is exact,
                // which is fine because Uri reports schemes in lower case.
                if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
                {
                    yield return "The Webhook action needs a valid http(s) URL.";
                }

                break;
            case ActionType.SetVariable:
                if (string.IsNullOrWhiteSpace(a.GetConfig<SetVariableConfig>().Key))
                {
                    yield return "The Set variable action needs a variable name.";
                }

                break;
            case ActionType.ClearVariable:
                if (string.IsNullOrWhiteSpace(a.GetConfig<ClearVariableConfig>().Key))
                {
                    yield return "The Clear variable action needs a variable name.";
                }

                break;
            case ActionType.EscalateIncident:
                var escalate = a.GetConfig<EscalateIncidentConfig>();
                if (escalate.Severity is null && escalate.Confidence is null)
                {
                    // An escalation that moves nothing would still be firing repeats and mails.
                    yield return "The Escalate action changes nothing: choose a severity or a confidence.";
                }

                break;
            case ActionType.ArmZone:
            case ActionType.DisarmZone:
                // Only presence is checked here: unlike the webhook URL, a zone integration URL is
                // not parsed.
                if (string.IsNullOrWhiteSpace(a.GetConfig<ZoneControlConfig>().Url))
                {
                    yield return "The Arm/Disarm zone action needs an integration URL.";
                }

                break;
            case ActionType.ArmPlace:
            case ActionType.DisarmPlace:
                if (a.GetConfig<ArmPlaceConfig>().ProfileId is null)
                {
                    yield return $"The {(a.ActionType == ActionType.ArmPlace ? "Arm" : "Disarm")} place action needs a profile.";
                }

                break;
            case ActionType.DeviceCommand:
                // A rule whose device command can never act is caught before it is saved.
                foreach (var message in ValidateDeviceCommand(a.GetConfig<DeviceCommandConfig>()))
                {
                    yield return message;
                }

                break;
        }
    }
}
