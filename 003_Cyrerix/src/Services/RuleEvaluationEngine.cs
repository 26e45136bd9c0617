using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// The engine that evaluates rules and produces incidents. Ingestion paths and the minute tick
/// call <see cref="EvaluateAsync"/>.
/// </summary>
public sealed partial class RuleEvaluationEngine
{
    /// <summary>How long a restored panel zone still counts as restored.</summary>
    public static readonly TimeSpan RestoredWindow = TimeSpan.FromMinutes(10);

    /// <summary>The arming look-back window.</summary>
    public static readonly TimeSpan ArmingWindow = TimeSpan.FromHours(24);

    public const int CorroborationSourcesForC2 = 2;
    public const int CorroborationSourcesForC3 = 3;

    /// <summary>
    /// <c>ResolvedBy</c> values the engine writes. An incident is resolved either by the system for
    /// one of these reasons, or by a person (<c>"user:{id}"</c>).
    /// </summary>
    public static class ResolvedBy
    {
        public const string Rule = "system:rule";
        public const string Restore = "system:restore";
        public const string Timeout = "system:timeout";
        public const string ScheduleEnd = "system:schedule";

        /// <summary>
        /// An empty id yields a bare "user" rather than "user:".
        /// </summary>
        public static string User(string id) => string.IsNullOrEmpty(id) ? "user" : "user:" + id;
    }

    /// <summary>
    /// One sensor's state at the evaluated instant: its status, its current reading, when it was
    /// last seen and whether it carries a limit pair.
    /// </summary>
    private sealed record SensorSnapshot(
        int Id, SensorType Type, SensorStatus Status, double? CurrentValue, DateTime LastSeen,
        bool HasLimits = false);

    private readonly IDbContextFactory<Data.ApplicationDbContext> _dbFactory;
    private readonly RuleActionExecutor _actions;
    private readonly TenantTimeZones _timeZones;
    private readonly RuleCache _cache;
    private readonly ILogger<RuleEvaluationEngine> _log;
    private readonly IncidentUpdateService? _incidentUpdates;
    private readonly Schedules.ScheduleCache? _schedules;
    private readonly Arming.ArmingCache? _arming;

    public RuleEvaluationEngine(IDbContextFactory<Data.ApplicationDbContext> dbFactory,
        RuleActionExecutor actions, TenantTimeZones timeZones, RuleCache cache,
        ILogger<RuleEvaluationEngine> log, IncidentUpdateService? incidentUpdates = null,
        Schedules.ScheduleCache? schedules = null, Arming.ArmingCache? arming = null)
    {
        _dbFactory = dbFactory;
        _actions = actions;
        _timeZones = timeZones;
        _cache = cache;
        _log = log;
        _incidentUpdates = incidentUpdates;
        _schedules = schedules;
        _arming = arming;
    }

    /// <summary>Evaluates all enabled rules for the context's tenant against the supplied context.</summary>
    public async Task EvaluateAsync(EvaluationContext ctx)
    {
        var rules = await _cache.ForTenantAsync(ctx.TenantId);
        // Rules are filtered by tenant cache, by site (a null SiteId means every site) and by
        // scope. The rule whose actions caused this evaluation is skipped, so a rule does not
        // re-trigger itself.
        var candidates = rules.Where(r => r.IsEnabled
            && (r.SiteId == null || r.SiteId == ctx.SiteId)
            // An arming moment only concerns rules that ask about arming — a timer trigger must not end
            // an incident because a profile went live (see EvaluationContext.Arming).
            && (ctx.Kind == EvaluationKind.Arming ? r.Scope != null && r.Scope.Matches(ctx) : r.Scope == null || r.Scope.Matches(ctx))
            && r.Id != ctx.CausedByRuleId).ToList();
        // When nothing matches, the method returns before a database context is opened.
        if (candidates.Count == 0) return;

        using var db = await _dbFactory.CreateDbContextAsync();
        // Variables are loaded once at the evaluation instant. Expired entries are excluded, so
        // every rule in the batch sees the same set.
        var variables = await LoadVariablesAsync(db, ctx);

        // One context and one variable lookup serve every candidate rule.
        foreach (var rule in candidates)
            await EvaluateRuleAsync(rule, ctx, db, variables);
    }

    /// <summary>
    /// Evaluates one rule, fires any due outcome, and persists its firing record. The caller disposes
    /// <paramref name="db"/>, so one context serves a batch of rules.
    /// </summary>
    public async Task<bool?> EvaluateRuleAsync(CompiledRule rule, EvaluationContext ctx,
        Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        // RuleId is set on the context so cooldown, daily count and the firing row can find this
        // rule's own history.
        var ruleCtx = ctx with { RuleId = rule.Id, RuleName = rule.Name };
        try
        {
            // A restore event is not an evaluation trigger for a rule that resolves on restore: it
            // ends the rule's ongoing incidents instead of evaluating the condition.
            if (ctx.Nature == EventNature.Restore && rule.Rule.ResolveOnRestore
                && RuleAnalysis.Has(rule.Then, ActionType.CreateIncident))
            {
                if (RestoreConcernsRule(rule, ctx))
                    await ResolveOngoingAsync(rule, ruleCtx, db, ResolvedBy.Restore, variables);
                // A restore never fires either branch of such a rule, whether or not anything was
                // resolved.
                return false;
            }

            var result = await EvaluateConditionAsync(rule, ruleCtx, db, variables);
            await FireAsync(rule, ruleCtx, db, variables, result);
            return result;
        }
        // A throw from the database can leave the SHARED context holding the failed statement's pending
        // operation, so reset the tracker before the next rule runs. A faulty rule must never fail
        // ingestion for everyone else, so the error is logged at warning level and swallowed.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            db.ChangeTracker.Clear();
            _log.LogWarning(ex, "Rule {RuleId} '{Name}' evaluation error", rule.Id, rule.Name);
            // Null is returned only on a swallowed error, which tells callers it differs from a
            // false condition.
            return null;
        }
    }

    /// <summary>Evaluates just the condition tree for a rule and returns the boolean result.</summary>
    public async Task<bool> EvaluateConditionAsync(CompiledRule rule, EvaluationContext ctx,
        Data.ApplicationDbContext db, Dictionary<string, string> variables)
        => rule.Condition is null || await EvaluateNodeAsync(rule.Condition, ctx with { RuleId = rule.Id, RuleName = rule.Name }, db, variables);

    /// <summary>
    /// The actions, incident, activity row and notification throttle of one evaluation: the THEN
    /// branch when <paramref name="result"/> is true, the ELSE branch otherwise.
    /// </summary>
    public async Task FireAsync(CompiledRule rule, EvaluationContext ctx, Data.ApplicationDbContext db,
        Dictionary<string, string> variables, bool result)
    {
        var branch = result ? rule.Then : rule.Else;
        // An empty branch writes no firing row. Cooldown and daily counts therefore see only
        // evaluations that had something to run.
        if (branch is null || branch.Count == 0) return;

        var ruleCtx = ctx with { RuleId = rule.Id, RuleName = rule.Name };

        // Resolve the incident the rule works on: the create-incident action, or merge into an
        // existing ongoing incident for the same rule + site/sensor/person + event domain.
        Incident? incident = null;
        var isNew = false;
        // Only the first create-incident action in a branch is used.
        var createAction = branch.FirstOrDefault(a => a.ActionType == ActionType.CreateIncident);
        if (createAction is not null)
        {
            (incident, isNew) = await CreateOrMergeIncidentAsync(
                rule, createAction.GetConfig<CreateIncidentConfig>(), ruleCtx, db);
        }

        var scopeKey = TriggerScope.ScopeKey(ruleCtx);
        // The create action is excluded here because it has already been handled above.
        var toRun = branch.Where(a => a.ActionType != ActionType.CreateIncident && ShouldRun(a, incident, isNew)).ToList();

        // Notification throttle — at most one notification per scope within N minutes. Suppression
        // applies to the external actions only; dashboard tiles and the audit still record.
        var external = toRun.Where(a => RuleActionExecutor.IsExternal(a.ActionType)).ToList();
        // A firing counts as notified only if at least one external action survives ShouldRun.
        var notified = external.Count > 0;
        if (notified && rule.Rule.MinNotifyIntervalMinutes is { } throttle && throttle > 0)
        {
            // For example, with a 15-minute throttle at 10:20, a notified firing for the same
            // scope at 10:05 or later suppresses the external actions.
            var since = ruleCtx.UtcNow.AddMinutes(-throttle);
            if (await db.RuleFirings.AnyAsync(f => f.TenantId == rule.TenantId && f.RuleId == rule.Id
                    && f.ScopeKey == scopeKey && f.Notified && f.FiredAt >= since))
            {
                // Only the external actions are dropped; the other actions still run.
                toRun = toRun.Except(external).ToList();
                notified = false;
                _log.LogDebug("Rule {RuleId}: notifications for {Scope} throttled ({Minutes} min)",
                    rule.Id, scopeKey, throttle);
            }
        }

        // Activity row — one per rule invocation, for the cooldown count and the activity page.
        db.RuleFirings.Add(new RuleFiring
        {
            RuleId = rule.Id, TenantId = rule.TenantId, FiredAt = ruleCtx.UtcNow,
            ScopeKey = scopeKey, IncidentId = incident?.Id, IsThen = result, Notified = notified
        });
        // The firing row is saved before the actions run, so a cooldown or throttle check started
        // by those actions already sees it.
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        if (toRun.Count > 0) await _actions.ExecuteAsync(toRun, incident, ruleCtx, variables);
    }

    /// <summary>
    /// "New" actions run on a newly opened incident, or when the branch has no incident at all.
    /// They do not run on a merge.
    /// </summary>
    private static bool ShouldRun(RuleActionItem action, Incident? incident, bool isNewIncident) =>
        action.EffectiveWhen switch
        {
            ActionWhen.OnNewIncident => incident is null || isNewIncident,
            ActionWhen.OnEveryEvent => true,
            ActionWhen.OnResolve => false, // runs at resolution
            _ => true
        };

    /// <summary>The grouping key — what makes "ongoing" well-defined per rule.</summary>
    internal static (int? SiteId, int? SensorId, int? PersonId) GroupingKey(CompiledRule rule, EvaluationContext ctx) =>
        rule.Rule.IncidentGrouping switch
        {
            IncidentGrouping.PerSite => (ctx.SiteId, null, ctx.SiteId is null ? ctx.PersonId : null),
            IncidentGrouping.PerRule => (rule.SiteId, null, null),
            _ => (ctx.SiteId, ctx.SensorId, ctx.PersonId)
        };

    /// <summary>Creates a new incident or merges the event into the ongoing incident for the same grouping.</summary>
    private async Task<(Incident incident, bool isNew)> CreateOrMergeIncidentAsync(
        CompiledRule rule, CreateIncidentConfig cfg, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        // When the context names no domain, it is derived from the sensor type and value, with a
        // missing value taken as 0.
        var eventDomain = ctx.EventDomain ??
                          EventNormalizationService.GetEventDomain(ctx.SensorType, ctx.Value ?? 0);
        var key = GroupingKey(rule, ctx);

        var existing = await FindOngoingAsync(db, rule, eventDomain, key);
        if (existing is not null)
        {
            var updated = await MergeAsync(db, existing, ctx);
            return (updated, false);
        }

        var scopeKey = TriggerScope.ScopeKey(ctx);
        var incident = new Incident
        {
            TenantId = rule.TenantId, RuleId = rule.Id,
            SiteId = key.SiteId, SensorId = key.SensorId, PersonId = key.PersonId,
            PersonName = ctx.PersonName,
            Latitude = ctx.Latitude, Longitude = ctx.Longitude,
            RuleName = rule.Name, SensorName = ctx.SensorName,
            Title = string.IsNullOrWhiteSpace(cfg.TitleTemplate) ? null
                : RuleActionExecutor.RenderPlainTemplate(cfg.TitleTemplate, ctx),
            EventDomain = eventDomain,
            TriggerValue = ctx.Value, TriggerUnit = ctx.Unit,
            TriggeredAt = ctx.UtcNow, LastEventAt = ctx.UtcNow,
            Severity = cfg.Severity ?? MapSeverity(ctx.EventSeverity),
            // A verified alarm opens a verified incident; otherwise the action's initial confidence applies.
            Confidence = ctx.IsVerifiedAlarm ? IncidentConfidence.C5_Verified : cfg.InitialConfidence.GetValueOrDefault(),
            DistinctSourceCount = 1,
            SourceIdsJson = System.Text.Json.JsonSerializer.Serialize(new[] { scopeKey })
        };

        db.Incidents.Add(incident);
        try
        {
            await db.SaveChangesAsync();
            // Detached after saving so the returned incident no longer takes part in later
            // SaveChanges calls on the shared context; callers get a plain copy with its generated
            // Id filled in.
            db.Entry(incident).State = EntityState.Detached;
            if (_incidentUpdates is not null) await _incidentUpdates.NotifyAsync(rule.TenantId);
            return (incident, true);
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_Incidents_OneOngoing") ?? false)
        {
            // Two evaluations raced and both saw "no ongoing incident". The partial unique index
            // arbitrated: the second insert lost. Re-read and merge instead.
            db.Entry(incident).State = EntityState.Detached;
            _log.LogDebug("Concurrent incident creation for rule {RuleId}; merging into the existing incident", rule.Id);
            // The loser re-reads the same grouping the winner inserted. The event is then merged,
            // so the caller sees isNew = false and "New" actions do not run twice for one
            // incident.
            var winner = await FindOngoingAsync(db, rule, eventDomain, key)
                         ?? throw new InvalidOperationException("Ongoing incident vanished during merge");
            var merged = await MergeAsync(db, winner, ctx);
            return (merged, false);
        }
    }

    private static Task<Incident?> FindOngoingAsync(Data.ApplicationDbContext db, CompiledRule rule,
        string eventDomain, (int? SiteId, int? SensorId, int? PersonId) key) =>
        db.Incidents.AsNoTracking().FirstOrDefaultAsync(i => i.TenantId == rule.TenantId && i.RuleId == rule.Id
            && i.Status == IncidentStatus.Ongoing && i.EventDomain == eventDomain
            && i.SiteId == key.SiteId && i.SensorId == key.SensorId && i.PersonId == key.PersonId);

    /// <summary>Single-column atomic merge — concurrent webhooks can't lose increments or downgrade confidence.</summary>
    private static async Task<Incident> MergeAsync(Data.ApplicationDbContext db, Incident existing, EvaluationContext ctx)
    {
        var scopeKey = TriggerScope.ScopeKey(ctx);
        List<string> sources;
        try
        {
            // A null or malformed list is treated as empty rather than failing the merge.
            sources = System.Text.Json.JsonSerializer.Deserialize<List<string>>(existing.SourceIdsJson ?? "[]") ?? new();
        }
        catch (System.Text.Json.JsonException) { sources = new(); }
        if (!sources.Contains(scopeKey)) sources.Add(scopeKey);
        // The max keeps the count from dropping when SourceIdsJson was unreadable and reset to an
        // empty list. For example, a stored count of 3 with a lost list gives 1 entry, and the
        // count stays 3.
        var distinct = Math.Max(existing.DistinctSourceCount, sources.Count);
        var sourcesJson = System.Text.Json.JsonSerializer.Serialize(sources);

        // Corroboration is counted on distinct sources, not on rules — two rules casting the same
        // sensor for the same incident must not raise its confidence.
        var target = existing.Confidence;
        // Each distinct scope key counts once. For example, the sources ["s:1", "s:2"] give 2 and
        // reach Supported, and a third distinct key reaches Corroborated. A confidence already
        // above the level is kept.
        if (distinct >= CorroborationSourcesForC3 && target < IncidentConfidence.C3_Probable) target = IncidentConfidence.C3_Probable;
        else if (distinct >= CorroborationSourcesForC2 && target < IncidentConfidence.C2_Suspected) target = IncidentConfidence.C2_Suspected;
        // A verified alarm always lands on Verified, whatever the source count.
        if (ctx.IsVerifiedAlarm) target = IncidentConfidence.C5_Verified;

        // The counter is incremented in SQL rather than written from the read copy. Two webhooks
        // merging at once therefore both count. Confidence is compared server-side, so it is only
        // ever raised, never lowered.
        await db.Incidents.Where(i => i.Id == existing.Id).ExecuteUpdateAsync(s => s
            .SetProperty(i => i.EventCount, i => i.EventCount + 1)
            .SetProperty(i => i.LastEventAt, ctx.UtcNow)
            .SetProperty(i => i.IsRead, false)
            .SetProperty(i => i.DistinctSourceCount, distinct)
            .SetProperty(i => i.SourceIdsJson, sourcesJson)
            .SetProperty(i => i.Confidence, i => i.Confidence < target ? target : i.Confidence));

        // The in-memory copy is updated to match what was written, so the actions run by FireAsync
        // see the merged values without a re-read.
        existing.EventCount++;
        existing.LastEventAt = ctx.UtcNow;
        existing.IsRead = false;
        existing.DistinctSourceCount = distinct;
        existing.SourceIdsJson = sourcesJson;
        if (target > existing.Confidence) existing.Confidence = target;
        return existing;
    }

    /// <summary>Resolves ongoing incidents for the rule's grouping and runs "on resolve" actions.</summary>
    public async Task<int> ResolveOngoingAsync(CompiledRule rule, EvaluationContext ctx, Data.ApplicationDbContext db,
        string resolvedBy, Dictionary<string, string> variables)
    {
        var key = GroupingKey(rule, ctx);
        var incidents = await db.Incidents.AsNoTracking()
            .Where(i => i.TenantId == rule.TenantId && i.RuleId == rule.Id && i.Status == IncidentStatus.Ongoing
                && i.SiteId == key.SiteId && i.SensorId == key.SensorId && i.PersonId == key.PersonId)
            .ToListAsync();
        return await ResolveAsync(rule, incidents, ctx with { RuleId = rule.Id, RuleName = rule.Name }, db, resolvedBy, variables);
    }

    /// <summary>Auto-resolves a rule's ongoing incidents that have been quiet for too long (from the minute tick).</summary>
    public async Task<int> ResolveIdleAsync(CompiledRule rule, DateTime utcNow, Data.ApplicationDbContext db)
    {
        // "is not > 0" also covers null, so a rule without auto-resolve is skipped before any
        // query.
        if (rule.Rule.AutoResolveAfterMinutes is not > 0) return 0;
        // For example, a 30-minute setting at 12:00 resolves ongoing incidents whose last event
        // was before 11:30.
        var cutoff = utcNow.AddMinutes(-rule.Rule.AutoResolveAfterMinutes.Value);
        var incidents = await db.Incidents.AsNoTracking()
            .Where(i => i.TenantId == rule.TenantId && i.RuleId == rule.Id && i.Status == IncidentStatus.Ongoing
                && i.LastEventAt < cutoff)
            .ToListAsync();
        if (incidents.Count == 0) return 0;

        // The synthetic tick context carries only the tenant, the rule's site, the instant and the
        // rule. On-resolve actions run with this context and no variables.
        var ctx = new EvaluationContext(
            default, null, "", "", utcNow, rule.TenantId, rule.SiteId, default, default, null, null, null,
            rule.Id, null, null, null, null, null, null, default, default, EvaluationKind.Tick,
            RuleName: rule.Name);
        return await ResolveAsync(rule, incidents, ctx, db, ResolvedBy.Timeout, null);
    }

    private async Task<int> ResolveAsync(CompiledRule rule, List<Incident> incidents,
        EvaluationContext ctx, Data.ApplicationDbContext db, string resolvedBy, Dictionary<string, string>? variables)
    {
        if (incidents.Count == 0) return 0;
        var ids = incidents.Select(i => i.Id).ToList();
        // Concurrency: ExecuteUpdate skips already-resolved rows and returns the actual affected count.
        var n = await db.Incidents.Where(i => ids.Contains(i.Id) && i.Status == IncidentStatus.Ongoing)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Status, IncidentStatus.Resolved)
                .SetProperty(i => i.ResolvedAt, ctx.UtcNow)
                .SetProperty(i => i.ResolvedBy, resolvedBy)
                .SetProperty(i => i.IsRead, true));
        if (n == 0) return 0;
        if (_incidentUpdates is not null) await _incidentUpdates.NotifyAsync(rule.TenantId);

        // The reason written into the resolution note.
        var resolver = resolvedBy switch
        {
            ResolvedBy.Restore => "the source restored",
            ResolvedBy.ScheduleEnd => "the schedule ended",
            ResolvedBy.Timeout => $"no new events for {rule.Rule.AutoResolveAfterMinutes} minutes",
            _ => "rule '" + rule.Name + "'"
        };
        // Notes are written for every incident in the list read earlier, and the copies are marked
        // resolved for the on-resolve actions below.
        foreach (var i in incidents)
        {
            i.Status = IncidentStatus.Resolved;
            i.ResolvedAt = ctx.UtcNow;
            i.ResolvedBy = resolvedBy;
            db.IncidentNotes.Add(new IncidentNote
            {
                IncidentId = i.Id, NoteType = IncidentNoteType.Resolution, AuthorId = "",
                AuthorName = "System", Body = "Resolved automatically: " + resolver + ".", CreatedAt = ctx.UtcNow
            });
        }
        // Notes are saved before the on-resolve actions run, and the tracker is cleared so the
        // shared context carries nothing into the next rule.
        await db.SaveChangesAsync();
        db.ChangeTracker.Clear();

        // On-resolve actions come from the THEN branch only. FireAsync never runs them, because
        // ShouldRun returns false for IncidentResolved.
        var onResolve = rule.Then.Where(a => a.ActionType != ActionType.CreateIncident
            && a.EffectiveWhen == ActionWhen.OnResolve).ToList();
        if (onResolve.Count > 0)
            foreach (var i in incidents)
                await _actions.ExecuteAsync(onResolve, i, ctx, variables);

        return n;
    }

    internal static IncidentSeverity MapSeverity(EventSeverity? s) => s switch
    {
        EventSeverity.Critical => IncidentSeverity.Critical,
        EventSeverity.High => IncidentSeverity.High,
        EventSeverity.Medium => IncidentSeverity.Medium,
        EventSeverity.Low => IncidentSeverity.Low,
        EventSeverity.Info => IncidentSeverity.Info,
        _ => default
    };

    /// <summary>Non‑expired variables for the tenant as a plain lookup.</summary>
    public static async Task<Dictionary<string, string>> LoadVariablesAsync(Data.ApplicationDbContext db, EvaluationContext ctx) =>
        await db.RuleVariables.AsNoTracking()
            .Where(v => v.TenantId == ctx.TenantId && (v.ExpiresAt == null || v.ExpiresAt > ctx.UtcNow))
            .ToDictionaryAsync(v => v.Key, v => v.Value);

    // ––– Condition evaluation –––
    public async Task<bool> EvaluateNodeAsync(ConditionNode node, EvaluationContext ctx,
        Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        switch (node)
        {
            case LogicalGroup g: return await EvaluateGroupAsync(g, ctx, db, variables);
            case SensorTypeCondition c: return EvalSensorType(c, ctx); // instant
            case ThresholdCondition t: return EvalThreshold(t, ctx); // instant
            case ValueRateCondition r: return await EvalValueRate(r, ctx, db);
            case SensorStateCondition s: return await EvalSensorState(s, ctx, db);
            case SensorOfflineDurationCondition so: return await EvalSensorOfflineDuration(so, ctx, db);
            case SensorCountCondition sc: return await EvalSensorCount(sc, ctx, db);
            case ObjectDetectedCondition od: return EvalObjectDetected(od, ctx);
            case HistoryCondition h: return await EvalHistory(h, ctx, db);
            case EventFrequencyCondition f: return await EvalEventFrequency(f, ctx, db);
            case CooldownCondition c: return await EvalCooldown(c, ctx, db);
            case DailyFireCountCondition df: return await EvalDailyFireCount(df, ctx, db);
            case TimeOfDayCondition t: return EvalTimeOfDay(t, TenantNow(ctx));
            // An empty day list matches every day.
            case DayOfWeekCondition d: return d.Days.Count == 0 || d.Days.Contains(TenantNow(ctx).DayOfWeek);
            case DateRangeCondition d: return EvalDateRange(d, TenantNow(ctx));
            case AnnualPeriodCondition ap: return EvalAnnualPeriod(ap, TenantNow(ctx));
            case SolarCondition sol: return await EvalSolar(sol, ctx, db);
            case ScheduleCondition sc: return await EvalScheduleAsync(sc, ctx);
            case ProfileArmedCondition pa: return await EvalProfileArmedAsync(pa, ctx);
            case ActiveIncidentCondition ai: return await EvalActiveIncident(ai, ctx, db);
            case IncidentAgeDurationCondition ia: return await EvalIncidentAgeDuration(ia, ctx, db);
            case IncidentConfidenceCondition ic: return await EvalIncidentConfidence(ic, ctx, db);
            case PersonStateCondition ps: return await EvalPersonState(ps, ctx, db);
            case PersonStationaryCondition pst: return await EvalPersonStationary(pst, ctx, db);
            case PersonLastSeenCondition pl: return await EvalPersonLastSeen(pl, ctx, db);
            case GeofenceCondition geo: return await EvalGeofence(geo, ctx, db);
            case VariableCondition v: return EvalVariable(v, variables);
            case VariableThresholdCondition vt: return EvalVariableThreshold(vt, variables);
            default: throw new NotSupportedException($"Unknown condition node type: {node.GetType().Name}");
        }
    }

    private async Task<bool> EvaluateGroupAsync(LogicalGroup g, EvaluationContext ctx, Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        switch (LogicalOperators.Normalize(g.Operator))
        {
            case "AND":
                foreach (var n in g.Nodes) if (!await EvaluateNodeAsync(n, ctx, db, variables)) return false;
                return true;
            case "OR":
                foreach (var n in g.Nodes) if (await EvaluateNodeAsync(n, ctx, db, variables)) return true;
                return false;
            case "NOT":
                // NOT looks at the first child only. An empty group is false, not the negation of
                // nothing.
                return g.Nodes.Count > 0 && !await EvaluateNodeAsync(g.Nodes[0], ctx, db, variables);
            case "NAND":
                foreach (var n in g.Nodes) if (!await EvaluateNodeAsync(n, ctx, db, variables)) return true;
                return false;
            case "NOR":
                foreach (var n in g.Nodes) if (await EvaluateNodeAsync(n, ctx, db, variables)) return false;
                return true;
            case "XOR":
                var xorCount = await CountTrueAsync(g, ctx, db, variables);
                // XOR is true for exactly one true child, not for an odd number.
                return xorCount == 1;
            case "AT_LEAST":
                var alCount = await CountTrueAsync(g, ctx, db, variables);
                // For AT_LEAST, AT_MOST and EXACTLY, a missing N means 1. For example, AT_MOST
                // over three children with two true is false.
                return alCount >= (g.N ?? 1);
            case "AT_MOST":
                var amCount = await CountTrueAsync(g, ctx, db, variables);
                return amCount <= (g.N ?? 1);
            case "EXACTLY":
                var exacCount = await CountTrueAsync(g, ctx, db, variables);
                return exacCount == (g.N ?? 1);
            case "SEQUENCE":
                return await EvalSequence(g, ctx, db, variables);
            case "DEBOUNCE":
                return await EvalDebounce(g, ctx, db, variables);
            default:
                _log.LogWarning("Unknown logical operator: {Op}", g.Operator);
                // An unknown operator makes the group false rather than failing the rule.
                return false;
        }
    }

    // XOR / AT_LEAST / AT_MOST / EXACTLY count every true child, without short-circuiting.
    private async Task<int> CountTrueAsync(LogicalGroup g, EvaluationContext ctx, Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        var count = 0;
        foreach (var n in g.Nodes)
        {
            if (await EvaluateNodeAsync(n, ctx, db, variables)) count++;
        }
        return count;
    }

    // ––– Sensor conditions –––
    private static bool EvalSensorType(SensorTypeCondition s, EvaluationContext ctx)
    {
        // A context without a sensor type satisfies the condition only when it names no category
        // and no type, so a plain web-trigger rule still fires.
        if (!ctx.HasSensorType) return s.Categories.Count == 0 && s.Types.Count == 0;
        var matchesCat = s.Categories.Count == 0 || s.Categories.Contains(SensorMeta.GetCategory(ctx.SensorType));
        var matchesType = s.Types.Count == 0 || s.Types.Contains(ctx.SensorType);
        return matchesCat && matchesType;
    }

    private static bool EvalThreshold(ThresholdCondition t, EvaluationContext ctx) =>
        ctx.Value is { } v && t.Operator.Apply(v, t.Value);

    private static async Task<bool> EvalValueRate(ValueRateCondition r, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        if (ctx.Value is not { } current || ctx.SensorId is not { } sId) return false;
        var q = db.SensorReadings.Where(x => x.SensorId == sId && x.Timestamp <= ctx.UtcNow);
        // The reading under evaluation may already be stored. It is excluded so it is not compared
        // with itself.
        if (ctx.ReadingId is { } rid) q = q.Where(x => x.Id != rid);
        // The Id tie-break keeps the choice stable when timestamps are equal.
        var prior = await q.OrderByDescending(x => x.Timestamp).ThenByDescending(x => x.Id)
            .Take(Math.Max(1, r.OverLastN)).Select(x => x.Value).ToListAsync();
        if (prior.Count == 0) return false;
        // prior[^1] is the oldest of the last N readings. For example, with N = 3, current 30 and
        // prior readings 28, 25, 20 (newest first), the delta is 30 − 20 = 10.
        var delta = current - prior[^1];
        if (r.Absolute) delta = Math.Abs(delta);
        return r.Operator.Apply(delta, r.Delta);
    }

    /// <summary>
    /// The tenant's sensors — site-scoped and person-scoped alike.
    /// </summary>
    private static IQueryable<Sensor> TenantSensors(Data.ApplicationDbContext db, EvaluationContext ctx) =>
        db.Sensors.AsNoTracking().Where(s =>
            (s.Site != null && s.Site.TenantId == ctx.TenantId)
            || (s.Person != null && s.Person.TenantId == ctx.TenantId));

    /// <summary>
    /// The sensors a condition concerns: the given sensor, else the context's site. A context with
    /// neither gets an empty list.
    /// </summary>
    private static async Task<List<SensorSnapshot>> ScopedSensorsAsync(
        Data.ApplicationDbContext db, EvaluationContext ctx, int? sensorId)
    {
        var q = TenantSensors(db, ctx);
        if (sensorId is { } id) q = q.Where(s => s.Id == id);
        else if (ctx.SiteId is { } site) q = q.Where(s => s.SiteId == site);
        else return new List<SensorSnapshot>();
        return await q.Select(s => new SensorSnapshot(s.Id, s.Type, s.Status, s.CurrentValue, s.LastSeen,
            s.HighLimit != null || s.LowLimit != null)).ToListAsync();
    }

    /// <summary>
    /// Which of <paramref name="sensorIds"/> are mapped to a panel zone that is currently active — or,
    /// with <paramref name="active"/> false, that was restored within <see cref="RestoredWindow"/>.
    /// </summary>
    private static Task<HashSet<int>> ZoneStateSensorIdsAsync(Data.ApplicationDbContext db,
        EvaluationContext ctx, IEnumerable<int> sensorIds, bool active) =>
        ZoneStateSensorIdsAsync(db, ctx.TenantId, ctx.UtcNow, sensorIds, active);

    /// <summary>
    /// The same zone-state read for callers outside the evaluation path, which have a tenant and an
    /// instant but no evaluation context.
    /// </summary>
    internal static async Task<HashSet<int>> ZoneStateSensorIdsAsync(Data.ApplicationDbContext db,
        int tenantId, DateTime utcNow, IEnumerable<int> sensorIds, bool active)
    {
        var ids = sensorIds.ToList();
        if (ids.Count == 0) return new HashSet<int>();

        // For example, at 12:00 a zone restored at 11:52 still counts as restored, and one
        // restored at 11:49 does not.
        var restoredAfter = utcNow - RestoredWindow;
        var panelZones =
            from st in db.SensorStates.AsNoTracking()
            join z in db.AlarmPanelZones.AsNoTracking()
                on new { st.PanelId, Zone = st.ZoneNumber } equals new { z.PanelId, Zone = (int?)z.ZoneNumber }
            where st.TenantId == tenantId && z.SensorId != null && ids.Contains(z.SensorId.Value)
                && (active ? st.IsActive : !st.IsActive && st.RestoredAt != null && st.RestoredAt >= restoredAfter)
            select z.SensorId.Value;
        var panelIds = await panelZones.ToListAsync();
        return panelIds.ToHashSet();
    }

    private async Task<bool> EvalSensorState(SensorStateCondition ss, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var sensors = await ScopedSensorsAsync(db, ctx, ss.SensorId);
        // A tick is for one sensor: a condition naming another one does not hold for it.
        if (ctx.IsTick && ctx.SensorId is { } target) sensors = sensors.Where(s => s.Id == target).ToList();
        // The states Armed, Disarmed, InAlarm and Restored still go to MatchesStateAsync with no
        // sensors. Any other state is false when no sensor is in scope.
        if (sensors.Count == 0 && ss.State is not ("Armed" or "Disarmed" or "InAlarm" or "Restored"))
            return false;
        return await MatchesStateAsync(db, ctx, ss.State, sensors, ss.SensorId);
    }

    /// <summary>
    /// Whether any of <paramref name="sensors"/> is in <paramref name="state"/>. Online and Offline
    /// read the sensors' status, the triggering sensor of an event counting as online. InAlarm and
    /// Restored read the mapped panel zones and binary alarm readings; with no sensors, the zones of
    /// the context's panel. Armed and Disarmed take the newest arm or disarm of the panel behind the
    /// context, the sensors' panels or the site, within <see cref="ArmingWindow"/>; none there
    /// matches neither.
    /// </summary>
    private static async Task<bool> MatchesStateAsync(Data.ApplicationDbContext db, EvaluationContext ctx,
        string state, List<SensorSnapshot> sensors, int? sensorId)
    {
        switch (state)
        {
            case SensorStates.Online:
                return sensors.Any(s => s.Status == SensorStatus.Online || (s.Id == ctx.SensorId && !ctx.IsTick));
            case SensorStates.Offline:
                return sensors.Any(s => s.Status == SensorStatus.Offline && (s.Id != ctx.SensorId || ctx.IsTick));
            case SensorStates.InAlarm:
            case SensorStates.Restored:
            {
                var active = state == SensorStates.InAlarm;
                if (sensors.Count == 0)
                {
                    if (ctx.PanelId is not { } panel) return false;
                    var restoredAfter = ctx.UtcNow - RestoredWindow;
                    return await db.SensorStates.AsNoTracking().AnyAsync(st => st.TenantId == ctx.TenantId && st.PanelId == panel
                        && (ctx.ZoneNumber == null || st.ZoneNumber == ctx.ZoneNumber)
                        && (active ? st.IsActive : !st.IsActive && st.RestoredAt != null && st.RestoredAt >= restoredAfter));
                }
                var zoneIds = await ZoneStateSensorIdsAsync(db, ctx, sensors.Select(s => s.Id), active);
                return sensors.Any(s => zoneIds.Contains(s.Id)
                    || (active && SensorMeta.CountsAsAlarm(s.Type, s.HasLimits) && s.CurrentValue == 1));
            }
            case SensorStates.Armed:
            case SensorStates.Disarmed:
            {
                var since = ctx.UtcNow - ArmingWindow;
                var q = db.NormalizedEvents.AsNoTracking().Where(e => e.TenantId == ctx.TenantId
                    && e.Nature == EventNature.OpenClose && e.Timestamp >= since && e.Timestamp <= ctx.UtcNow
                    && (e.EventType.StartsWith("Armed") || e.EventType.StartsWith("Disarmed")));
                if (ctx.PanelId is { } panel)
                    q = q.Where(e => e.PanelId == panel);
                else if (sensors.Count > 0)
                {
                    var ids = sensors.Select(s => s.Id).ToList();
                    var panels = db.AlarmPanelZones.Where(z => z.SensorId != null && ids.Contains(z.SensorId.Value)).Select(z => z.PanelId);
                    q = q.Where(e => e.PanelId != null && panels.Contains(e.PanelId.Value));
                }
                else if (ctx.SiteId is { } site)
                    q = q.Where(e => e.SiteId == site);
                else
                    return false;
                var last = await q.OrderByDescending(e => e.Timestamp).Select(e => e.EventType).FirstOrDefaultAsync();
                return last is not null && last.StartsWith("Armed") == (state == SensorStates.Armed);
            }
            default:
                return false;
        }
    }

    private static async Task<bool> EvalSensorOfflineDuration(SensorOfflineDurationCondition so, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        // For example, a 10-minute minimum at 12:00 requires LastSeen before 11:50 as well as
        // Offline status.
        var threshold = ctx.UtcNow.AddMinutes(-so.MinMinutes);
        var q = TenantSensors(db, ctx);
        if (so.SensorId is { } id) q = q.Where(s => s.Id == id);
        else if (ctx.SiteId is { } site) q = q.Where(s => s.SiteId == site);
        // A tick is for one sensor: a condition naming another one does not hold for it.
        if (ctx.IsTick && ctx.SensorId is { } target) q = q.Where(s => s.Id == target);
        // The sensor that just reported is online by definition, so on events the question becomes
        // whether any other sensor is offline.
        if (ctx.SensorId is { } cur && !ctx.IsTick) q = q.Where(s => s.Id != cur); // "no other sensor has been down"
        return await q.AnyAsync(s => s.Status == SensorStatus.Offline && s.LastSeen < threshold);
    }

    private async Task<bool> EvalSensorCount(SensorCountCondition sc, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        // Counting needs a site. A site-less context is false whatever the operator, even "= 0".
        if (ctx.SiteId is null) return false;
        var sensors = await ScopedSensorsAsync(db, ctx, null);
        if (sc.Categories.Count > 0)
            sensors = sensors.Where(s => sc.Categories.Contains(SensorMeta.GetCategory(s.Type))).ToList();

        int count;
        switch (sc.State)
        {
            // The triggering sensor of a non-tick evaluation counts as online, and not as offline.
            case "Online":
                // The triggering sensor's stored status may lag behind the event just received, so
                // on non-tick evaluations it is counted as online.
                count = sensors.Count(s => s.Status == SensorStatus.Online
                    || (s.Id == ctx.SensorId && !ctx.IsTick));
                break;
            case "Offline":
                count = sensors.Count(s => s.Status == SensorStatus.Offline
                    && (s.Id != ctx.SensorId || ctx.IsTick));
                break;
            case "InAlarm":
            {
                // In alarm: an active panel zone, or a limit-carrying sensor whose reading is 1.
                var zoneIds = await ZoneStateSensorIdsAsync(db, ctx, sensors.Select(s => s.Id), active: true);
                count = sensors.Count(s => zoneIds.Contains(s.Id)
                    || (SensorMeta.CountsAsAlarm(s.Type, s.HasLimits) && s.CurrentValue == 1));
                break;
            }
            case "Restored":
            {
                var zoneIds = await ZoneStateSensorIdsAsync(db, ctx, sensors.Select(s => s.Id), active: false);
                count = sensors.Count(s => zoneIds.Contains(s.Id));
                break;
            }
            default:
                // Any other state: all sensors count when the state matches, none otherwise.
                count = await MatchesStateAsync(db, ctx, sc.State, sensors, null) ? sensors.Count : 0;
                break;
        }
        return sc.Operator.Apply(count, sc.Value);
    }

    // ––– Object detection –––

    /// <summary>The detected objects of a stored detection payload — its objects, else its normalised groups.</summary>
    public static IReadOnlyList<DetectedObject> DetectionsFor(DetectionEventPayload payload)
    {
        // Stored objects take precedence; group names are used only when there are no objects,
        // with confidence 0 and no attributes.
        if (payload.Objects is { Count: > 0 }) return payload.ToDetectedObjects();
        return DetectionGroups.Normalise(payload.Groups)
            .Select(g => new DetectedObject(DetectionGroups.Noun(g), 0, Array.Empty<string>()) { Group = g })
            .ToList();
    }

    /// <summary>
    /// Whether the context is an ObjectDetected event that carries detections.
    /// </summary>
    internal static bool IsObjectDetectedEvent(EvaluationContext ctx) =>
        ctx.Kind == EvaluationKind.Detection
        && string.Equals(ctx.EventType, "ObjectDetected", StringComparison.OrdinalIgnoreCase)
        && ctx.Detections is { Count: > 0 };

    internal static bool EvalObjectDetected(ObjectDetectedCondition od, EvaluationContext ctx) =>
        IsObjectDetectedEvent(ctx) && ctx.Detections!.Any(o => od.Matches(o, false));

    /// <summary>
    /// Whether a restore event is about something the rule's condition speaks of. A restore without
    /// detections, or a rule without object-detection conditions, always concerns the rule.
    /// </summary>
    internal static bool RestoreConcernsRule(CompiledRule rule, EvaluationContext ctx)
    {
        // Non-detection restores and restores without detections resolve the rule's incidents
        // unconditionally.
        if (ctx.Kind != EvaluationKind.Detection || ctx.Detections is not { Count: > 0 } gone) return true;
        var sensors = RuleAnalysis.Leaves(rule.Condition).OfType<ObjectDetectedCondition>().ToList();
        return sensors.Count == 0 || sensors.Any(w => gone.Any(o => w.Matches(o, true)));
    }

    /// <summary>
    /// The first moment after <paramref name="after"/> at which a stored ObjectDetected event matched
    /// the condition — else, for a context not yet stored, the context's own instant when it matches.
    /// </summary>
    private static async Task<DateTime?> FirstDetectionAfterAsync(ObjectDetectedCondition od, EvaluationContext ctx,
        Data.ApplicationDbContext db, DateTime after)
    {
        // Bounded — what is fetched never grows with the history that has been written.
        var recent = await ScopedEvents(db, ctx)
            .Where(e => e.Timestamp > after && e.EventType == "ObjectDetected")
            .OrderBy(e => e.Timestamp).ThenBy(e => e.Id)
            .Select(e => new { e.Timestamp, e.RawPayload })
            .Take(MaxSequenceDetections)
            .ToListAsync();

        foreach (var e in recent)
        {
            var payload = DetectionEventPayload.Parse(e.RawPayload);
            // Payloads that fail to parse are skipped rather than ending the walk.
            if (payload is not null && DetectionsFor(payload).Any(o => od.Matches(o, false)))
                return e.Timestamp;
        }

        // A context that has not been stored yet may itself be the match.
        return ctx.NormalizedEventId is null && ctx.UtcNow > after && IsObjectDetectedEvent(ctx)
            && EvalObjectDetected(od, ctx)
                ? ctx.UtcNow
                : null;
    }

    /// <summary>
    /// Bounds a sequence's walk through detection history, so a step that nothing has matched for a
    /// long stretch does not read every detection ever recorded.
    /// </summary>
    private const int MaxSequenceDetections = 200;

    /// <summary>
    /// The tenant's normalised events, scoped to the evaluation context — the shared base of the
    /// history and frequency conditions.
    /// </summary>
    private static IQueryable<NormalizedEvent> HistoryQuery(Data.ApplicationDbContext db,
        EvaluationContext ctx, DateTime cutoff, List<SensorCategory> categories, List<SensorType> types,
        List<EventNature> natures)
    {
        // The triggering event is inside the window even when stored a moment after the evaluation
        // instant, as a sensor reading's event is.
        var q = db.NormalizedEvents.AsNoTracking()
            .Where(e => e.TenantId == ctx.TenantId && e.Timestamp >= cutoff
                && (e.Timestamp <= ctx.UtcNow || e.Id == ctx.NormalizedEventId));
        var typeNames = EventNormalizationService.EventTypesFor(categories, types).ToList();
        if (typeNames.Count > 0)
        {
            q = q.Where(e => typeNames.Contains(e.EventType));
            // With type criteria, the question is about the context's site when it has one.
            if (ctx.SiteId is { } site) q = q.Where(e => e.SiteId == site);
        }
        // Without type criteria, the question is about the context's own subject:
        // its sensor, else its person, else its site.
        else if (ctx.SensorId is { } sid) q = q.Where(e => e.SensorId == sid);
        else if (ctx.PersonId is { } pid) q = q.Where(e => e.PersonId == pid);
        else if (ctx.SiteId is { } site) q = q.Where(e => e.SiteId == site);
        if (natures.Count > 0)
        {
            var natList = natures.ToList();
            q = q.Where(e => natList.Contains(e.Nature));
        }
        return q;
    }

    private static async Task<bool> EvalHistory(HistoryCondition h, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var cutoff = ctx.UtcNow.AddMinutes(-h.WithinMinutes);

        var q = HistoryQuery(db, ctx, cutoff, h.Categories, h.Types, h.Natures);
        // The triggering event sits at the window's ceiling and must not answer its own question of
        // presence — so the very row under evaluation is left out. For absence it counts: it has just happened.
        if (ctx.NormalizedEventId is { } current && !h.MustBeAbsent) q = q.Where(e => e.Id != current);

        var exists = await q.AnyAsync();
        return h.MustBeAbsent ? !exists : exists;
    }

    private static async Task<bool> EvalEventFrequency(EventFrequencyCondition f, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var cutoff = ctx.UtcNow.AddMinutes(-f.WithinMinutes);

        var q = HistoryQuery(db, ctx, cutoff, f.Categories, f.Types, f.Natures);
        // Unlike the history check, the frequency count includes the triggering event when it is
        // already stored. For example, "≥ 3 within 5 min" is met by two earlier events plus this
        // one.
        var count = await q.CountAsync();

        return f.Operator.Apply(count, f.Count);
    }

    /// <summary>
    /// True when this rule has NOT fired within the last N minutes (used to debounce a rule).
    /// Reads the rule-fire log — not incidents — because not every rule creates an incident.
    /// </summary>
    private static async Task<bool> EvalCooldown(CooldownCondition c, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        // Only THEN firings count. An ELSE firing does not start a cooldown.
        if (ctx.RuleId is not { } ruleId) return true; // no rule context — nothing to debounce against
        var cutoff = ctx.UtcNow.AddMinutes(-c.MinMinutes);
        var recent = await db.RuleFirings.AnyAsync(f => f.TenantId == ctx.TenantId && f.RuleId == ruleId
            && f.IsThen && f.FiredAt >= cutoff);
        return !recent;
    }

    /// <summary>
    /// Compares how often the rule has fired (its <c>THEN</c> branch) since local midnight against
    /// Count — reads the activity log, so it counts rules that create no incident too.
    /// </summary>
    private async Task<bool> EvalDailyFireCount(DailyFireCountCondition df, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        if (ctx.RuleId is not { } ruleId)
            return df.Operator.Apply(0, df.Count); // no rule context — compare zero firings
        var (today, tomorrow) = TenantDayBounds(ctx);
        var fired = await db.RuleFirings.CountAsync(f => f.TenantId == ctx.TenantId && f.RuleId == ruleId
            && f.IsThen && f.FiredAt >= today && f.FiredAt < tomorrow);
        return df.Operator.Apply(fired, df.Count);
    }

    /// <summary>Local midnight boundaries (UTC) for today and tomorrow — shared so the condition and the daily counter can't drift.</summary>
    internal (DateTime Today, DateTime Tomorrow) TenantDayBounds(EvaluationContext ctx)
    {
        var tz = _timeZones.Get(ctx.TenantId);
        var today = TenantNow(ctx).Date;
        // Each boundary is converted from local midnight separately, so a day with a clock change
        // is 23 or 25 hours long in UTC.
        return (SolarCalculator.ToUtcSafe(today, tz), SolarCalculator.ToUtcSafe(today.AddDays(1), tz));
    }

    private DateTime TenantNow(EvaluationContext ctx) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(ctx.UtcNow, DateTimeKind.Utc), _timeZones.Get(ctx.TenantId));

    internal static bool EvalTimeOfDay(TimeOfDayCondition t, DateTime local)
    {
        // For example, 23:30 gives 1410. With 22:00–06:00 (from 1320, to 360), that range wraps
        // and 1410 ≥ 1320 matches. The end minute itself is excluded.
        var min = local.Hour * 60 + local.Minute;
        // Equal from and to take the first branch and match no minute at all.
        return t.FromMinutes <= t.ToMinutes
            ? min >= t.FromMinutes && min < t.ToMinutes
            : min >= t.FromMinutes || min < t.ToMinutes; // wraps midnight
    }

    internal static bool EvalDateRange(DateRangeCondition d, DateTime local)
    {
        var date = DateOnly.FromDateTime(local);
        // Both dates are inclusive and compared on the tenant-local date.
        return date >= d.From && date <= d.To;
    }

    internal static bool EvalAnnualPeriod(AnnualPeriodCondition ap, DateTime local)
    {
        var md = (local.Month, local.Day);
        var from = (ap.FromMonth, ap.FromDay);
        var to = (ap.ToMonth, ap.ToDay);
        // Month-day tuples compare month first. For example, 1 Dec–28 Feb wraps, so 15 Jan matches
        // because (1, 15) ≤ (2, 28).
        return from.CompareTo(to) <= 0
            ? md.CompareTo(from) >= 0 && md.CompareTo(to) <= 0
            : md.CompareTo(from) >= 0 || md.CompareTo(to) <= 0; // wraps New Year
    }

    private async Task<bool> EvalScheduleAsync(ScheduleCondition sc, EvaluationContext ctx)
    {
        // Without a schedule id or schedule cache, the condition is false even when MustBeActive
        // is false.
        if (sc.ScheduleId is not { } id || _schedules is null) return false;
        var schedule = await _schedules.GetAsync(ctx.TenantId, id);
        if (schedule is null) return false; // deleted schedule — the condition can't hold
        var active = schedule.IsActive(ctx.UtcNow, _timeZones.Get(ctx.TenantId));
        return active == sc.MustBeActive;
    }

    /// <summary>
    /// Whether a profile is armed, from the tenant's arming snapshot: the named profile, else the
    /// context's sensor when it belongs to a profile, else the context's site. A context that names
    /// none of them does not satisfy the condition.
    /// </summary>
    private async Task<bool> EvalProfileArmedAsync(ProfileArmedCondition pa, EvaluationContext ctx)
    {
        // Without an arming cache the condition is false for both MustBeArmed values.
        if (_arming is null) return false;
        var snapshot = await _arming.ForTenantAsync(ctx.TenantId);
        bool armed;
        if (pa.ProfileId is { } profileId)
        {
            if (!snapshot.Profiles.TryGetValue(profileId, out var profile)) return false;
            armed = profile.IsArmed;
        }
        else if (ctx.SensorId is { } sensorId && snapshot.IsSensorInProfile(sensorId))
            armed = snapshot.IsSensorGuarded(sensorId);
        else if (ctx.SiteId is { } siteId)
            armed = snapshot.IsSiteArmed(siteId);
        else
            return false;
        return armed == pa.MustBeArmed;
    }

    private async Task<bool> EvalSolar(SolarCondition sol, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var lat = ctx.Latitude;
        var lon = ctx.Longitude;
        // Context coordinates take precedence, with the site's coordinates used when either is
        // missing.
        if (lat is null || lon is null)
        {
            if (ctx.SiteId is not { } siteId) return false;
            var site = await db.Sites.AsNoTracking()
                .Where(s => s.Id == siteId && s.TenantId == ctx.TenantId)
                .Select(s => new { s.Latitude, s.Longitude })
                .FirstOrDefaultAsync();
            lat = site?.Latitude;
            lon = site?.Longitude;
        }
        if (lat is null || lon is null) return false;
        var tz = _timeZones.Get(ctx.TenantId);
        // Sun times are computed for the tenant-local date, not the UTC date.
        var times = SolarCalculator.ForDate(DateOnly.FromDateTime(TenantNow(ctx)), lat.Value, lon.Value, tz);
        var isSunrise = string.Equals(sol.Reference, "sunrise", StringComparison.OrdinalIgnoreCase);
        var isAfter = !string.Equals(sol.Operator, "before", StringComparison.OrdinalIgnoreCase);
        var target = isSunrise ? times.SunriseUtc : times.SunsetUtc;
        if (target is null) // polar day/night — the event never happens today
        {
            // On a polar day the sun is always up: "after sunrise" and "before sunset" hold.
            // On a polar night the opposite claims hold.
            var polarDayClaim = times.Kind == SolarCalculator.DayKind.PolarDay;
            // For example, on a polar day "after sunrise" is true and "before sunrise" false,
            // while "before sunset" is true and "after sunset" false. A polar night inverts all
            // four.
            return isSunrise ? isAfter == polarDayClaim : isAfter != polarDayClaim;
        }
        var t = target.Value.AddMinutes(sol.OffsetMinutes);
        // For example, sunset at 17:00 UTC with offset −30 makes "before sunset" true until 16:30.
        // Any operator other than "before" is read as "after".
        return isAfter ? ctx.UtcNow >= t : ctx.UtcNow < t;
    }

    private static IQueryable<Incident> OngoingIncidents(Data.ApplicationDbContext db, EvaluationContext ctx, string? domain)
    {
        var q = db.Incidents.AsNoTracking()
            .Where(i => i.TenantId == ctx.TenantId && i.Status == IncidentStatus.Ongoing);
        // Without a site in the context, ongoing incidents across the whole tenant are considered.
        if (ctx.SiteId is { } site) q = q.Where(i => i.SiteId == site);
        if (domain is not null) q = q.Where(i => i.EventDomain == domain);
        return q;
    }

    private static async Task<bool> EvalActiveIncident(ActiveIncidentCondition ai, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var q = OngoingIncidents(db, ctx, ai.EventDomain);
        if (ai.MinSeverity is { } min) q = q.Where(i => i.Severity >= min);
        return await q.AnyAsync();
    }

    private static async Task<bool> EvalIncidentAgeDuration(IncidentAgeDurationCondition ia, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var cutoff = ctx.UtcNow.AddMinutes(-ia.MinMinutes);
        // For example, a 20-minute minimum at 12:00 needs an ongoing incident triggered at or
        // before 11:40.
        return await OngoingIncidents(db, ctx, ia.EventDomain).AnyAsync(i => i.TriggeredAt <= cutoff);
    }

    private static async Task<bool> EvalIncidentConfidence(IncidentConfidenceCondition ic, EvaluationContext ctx, Data.ApplicationDbContext db) =>
        await OngoingIncidents(db, ctx, ic.EventDomain).AnyAsync(i => i.Confidence >= ic.MinConfidence);

    private static async Task<bool> EvalPersonState(PersonStateCondition ps, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var q = db.Persons.AsNoTracking().Where(p => p.TenantId == ctx.TenantId);
        if (ps.PersonId is { } id) q = q.Where(p => p.Id == id);
        // A tick is for one person: a condition naming another one does not hold for them.
        if (ctx.IsTick && ctx.PersonId is { } target) q = q.Where(p => p.Id == target);
        return ps.State switch
        {
            "Online" => await q.AnyAsync(p => p.Status == PersonStatus.Online),
            "Offline" => await q.AnyAsync(p => p.Status == PersonStatus.Offline),
            "PanicAlarm" => await q.AnyAsync(p => p.Status == PersonStatus.PanicAlarm),
            _ => false
        };
    }

    /// <summary>
    /// Whether a person's GPS fixes since MinMinutes ago all lie within <see cref="StationaryRadiusMeters"/>
    /// of their last fix from before that moment.
    /// </summary>
    private static async Task<bool> EvalPersonStationary(PersonStationaryCondition pst, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var cutoff = ctx.UtcNow.AddMinutes(-pst.MinMinutes);
        var persons = db.Persons.AsNoTracking().Where(p => p.TenantId == ctx.TenantId);
        if (pst.PersonId is { } id) persons = persons.Where(p => p.Id == id);
        else if (ctx.PersonId is { } cur) persons = persons.Where(p => p.Id == cur);
        var ids = await persons.Select(p => p.Id).ToListAsync();

        foreach (var pid in ids)
        {
            var sensorId = await db.Sensors.AsNoTracking()
                .Where(s => s.PersonId == pid && s.Type == SensorType.PulseTracker)
                .Select(s => (int?)s.Id)
                .FirstOrDefaultAsync();
            // A person without a GPS sensor, or with no fix from before the window, cannot be
            // judged and is skipped.
            if (sensorId is null) continue;

            var fixes = db.SensorReadings.AsNoTracking()
                .Where(r => r.SensorId == sensorId && r.Latitude != null && r.Longitude != null);

            var anchor = await fixes
                .Where(r => r.Timestamp <= cutoff)
                .OrderByDescending(r => r.Timestamp)
                .Select(r => new { r.Latitude, r.Longitude })
                .FirstOrDefaultAsync();
            if (anchor is null) continue;

            var recent = await fixes
                .Where(r => r.Timestamp > cutoff && r.Timestamp <= ctx.UtcNow)
                .Select(r => new { r.Latitude, r.Longitude })
                .ToListAsync();

            // At least one fix inside the window is required. For example, fixes 10 m and 24 m
            // from the anchor hold, while one at 26 m fails. Any single person that holds makes
            // the condition true.
            if (recent.Count > 0 && recent.All(p => Geo.DistanceMeters(anchor.Latitude!.Value, anchor.Longitude!.Value,
                    p.Latitude!.Value, p.Longitude!.Value) <= StationaryRadiusMeters))
                return true;
        }
        return false;
    }

    public const double StationaryRadiusMeters = 25.0;

    /// <summary>Whether a person's last-seen time is older than the window.</summary>
    private static async Task<bool> EvalPersonLastSeen(PersonLastSeenCondition pl, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        var cutoff = ctx.UtcNow.AddMinutes(-pl.OlderThanMinutes);
        var q = db.Persons.AsNoTracking().Where(p => p.TenantId == ctx.TenantId && p.LastSeen < cutoff);
        if (pl.PersonId is { } id) q = q.Where(p => p.Id == id);
        // A tick is for one person: a condition naming another one does not hold for them.
        if (ctx.IsTick && ctx.PersonId is { } target) q = q.Where(p => p.Id == target);
        // On events the reporting person has just been seen, so only other persons are checked.
        // This mirrors the offline-sensor check.
        if (ctx.PersonId is { } cur && !ctx.IsTick) q = q.Where(p => p.Id != cur);
        return await q.AnyAsync();
    }

    /// <summary>Containment against the tenant's own copy — never another tenant's polygon.</summary>
    private static async Task<bool> EvalGeofence(GeofenceCondition geo, EvaluationContext ctx, Data.ApplicationDbContext db)
    {
        if (geo.GeofenceId is not { } fenceId) return false;
        var fence = await db.Geofences.AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == fenceId && g.TenantId == ctx.TenantId);
        if (fence is null) return false;

        double? lat = null, lon = null;
        var personId = geo.PersonId ?? ctx.PersonId;
        // Live context coordinates are used only when the condition targets the context's own
        // person. Otherwise the person's last stored position is used.
        if (personId == ctx.PersonId && ctx.Latitude is { } cl && ctx.Longitude is { } clo)
        { lat = cl; lon = clo; }
        else if (personId is { } pid)
        {
            var p = await db.Persons.AsNoTracking()
                .Where(x => x.Id == pid && x.TenantId == ctx.TenantId)
                .Select(x => new { x.LastLatitude, x.LastLongitude })
                .FirstOrDefaultAsync();
            lat = p?.LastLatitude; lon = p?.LastLongitude;
        }
        // An unknown position is false, even for MustBeInside = false.
        if (lat is null || lon is null) return false;

        var inside = Geo.Contains(fence, lat.Value, lon.Value);
        return geo.MustBeInside ? inside : !inside;
    }

    // ––– Variables –––
    private static bool EvalVariable(VariableCondition v, Dictionary<string, string> variables)
    {
        if (!variables.TryGetValue(v.Key, out var current)) return false;
        // A null expected value only checks that the key exists. The comparison is ordinal and
        // case-sensitive.
        return v.EqualsValue is null || current == v.EqualsValue;
    }

    private static bool EvalVariableThreshold(VariableThresholdCondition vt, Dictionary<string, string> variables)
    {
        if (!variables.TryGetValue(vt.Key, out var raw)) return false;
        // The invariant culture means "1.5" parses the same on every server locale. A non-numeric
        // value is false.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var current)) return false;
        return vt.Operator.Apply(current, vt.Value);
    }

    // ––– Sequence & Debounce –––

    private static IQueryable<NormalizedEvent> ScopedEvents(Data.ApplicationDbContext db, EvaluationContext ctx)
    {
        var q = db.NormalizedEvents.AsNoTracking()
            .Where(e => e.TenantId == ctx.TenantId && e.Timestamp <= ctx.UtcNow);
        if (ctx.SiteId is { } site) q = q.Where(e => e.SiteId == site);
        return q;
    }

    private async Task<bool> EvalSequence(LogicalGroup g, EvaluationContext ctx,
        Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        // An empty sequence is true, while an empty debounce below is false.
        if (g.Nodes.Count == 0) return true;

        // The whole chain must start within the window, 60 seconds by default. Later steps only
        // need to follow the previous match, not stay inside the window.
        var window = TimeSpan.FromSeconds(g.WindowSeconds ?? 60);
        var prevAt = ctx.UtcNow - window;

        foreach (var node in g.Nodes)
        {
            // ObjectDetected steps match by detection content, not by event type.
            if (node is ObjectDetectedCondition od)
            {
                if (await FirstDetectionAfterAsync(od, ctx, db, prevAt) is not { } at) return false;
                prevAt = at;
                continue;
            }

            // Non-event-type conditions just have to hold.
            if (node is not SensorTypeCondition sc) { if (await EvaluateNodeAsync(node, ctx, db, variables)) continue; return false; }

            var typeNames = EventNormalizationService.EventTypesFor(sc.Categories, sc.Types).ToList();
            // The strict ">" means one event cannot satisfy two consecutive steps. Restore events
            // never count as a step.
            var stepQ = ScopedEvents(db, ctx).Where(e => e.Timestamp > prevAt && e.Nature != EventNature.Restore);
            if (typeNames.Count > 0) stepQ = stepQ.Where(e => typeNames.Contains(e.EventType));
            if (await stepQ.OrderBy(e => e.Timestamp).ThenBy(e => e.Id)
                    .Select(e => (DateTime?)e.Timestamp).FirstOrDefaultAsync() is not { } matchedAt)
                return false;
            prevAt = matchedAt; // chain from this step's time
        }
        return true;
    }

    private async Task<bool> EvalDebounce(LogicalGroup g, EvaluationContext ctx,
        Data.ApplicationDbContext db, Dictionary<string, string> variables)
    {
        if (g.Nodes.Count == 0) return false;

        // WindowSeconds takes precedence over N, with 30 seconds used when both are unset.
        var seconds = g.WindowSeconds ?? g.N ?? 30;
        var since = ctx.UtcNow.AddSeconds(-seconds);
        var inner = g.Nodes[0];

        // Must currently be satisfied.
        if (!await EvaluateNodeAsync(inner, ctx, db, variables)) return false;

        // For simple sensor-type trigger: a non-Restore event before the window AND no Restore after.
        if (inner is not SensorTypeCondition sc) return true; // other conditions stand on their own

        var typeNames = EventNormalizationService.EventTypesFor(sc.Categories, sc.Types).ToList();
        var scope = ScopedEvents(db, ctx);
        if (ctx.SensorId is { } sid) scope = scope.Where(e => e.SensorId == sid);
        // A non-restore event at or before the window start shows the state has lasted at least
        // the window. For example, with 30 s at 12:00:30, it needs such an event at or before
        // 12:00:00.
        var pre = scope.Where(e => e.Timestamp <= since && e.Nature != EventNature.Restore);
        if (typeNames.Count > 0) pre = pre.Where(e => typeNames.Contains(e.EventType));
        if (!await pre.AnyAsync()) return false;

        // No Restore in the debounce window after 'since'.
        var restoreInWindow = await scope.AnyAsync(e => e.Timestamp > since && e.Nature == EventNature.Restore);
        return !restoreInWindow;
    }

}
