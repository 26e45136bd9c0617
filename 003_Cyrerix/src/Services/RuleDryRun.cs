using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Arming;
using Cyrerix.Services.Schedules;

namespace Cyrerix.Services;

/// <summary>
/// Replays a rule over recent history and reports what it would have done — it changes nothing. Events go through the very
/// <see cref="RuleEvaluationEngine"/> the live evaluator uses, and the variables are read exactly as the live evaluator reads them. So the number a
/// user sees when they save a rule is the number that rule will produce for real: predicting it by reading logic is the test they run instead when
/// they cannot afford that, and it is wrong often enough to be useless.
///
/// A schedule trigger is the one case that is not a stored record. The record a run acts on is what the schedule's cursor fires on, and what it
/// fires on is the edge from yesterday's instant to today's instant. Over a window the edges are rebuilt from the schedule itself — hours and zone —
/// so the run reproduces what the branch would have done, without recording a cursor, marking yesterday as handled, or stamping an hour nothing ran in.
/// </summary>
public sealed class RuleDryRun
{
    public sealed record Report(IReadOnlyList<Row> Rows, int EventsConsidered, int WouldFire);

    public sealed record Row(NormalizedEvent Event, bool InScope, bool? Result,
        IReadOnlyList<LeafResult> Leaves, string? Error);

    public sealed record LeafResult(string Description, bool Result);

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly RuleEvaluationEngine _engine;
    private readonly SensorCache _sensors;
    private readonly ScheduleCache? _schedules;
    private readonly TenantTimeZones? _zones;
    private readonly ArmingCache? _arming;

    public RuleDryRun(IDbContextFactory<ApplicationDbContext> dbFactory, RuleEvaluationEngine engine, SensorCache sensors,
        ScheduleCache? schedules = null, TenantTimeZones? zones = null, ArmingCache? arming = null)
    {
        _dbFactory = dbFactory; _engine = engine; _sensors = sensors; _schedules = schedules; _zones = zones; _arming = arming;
    }

    public async Task<Report> RunAsync(int tenantId, Rule rule, int hours = 24, int limit = 40,
        RuleNames? names = null, CancellationToken ct = default)
    {
        // The engine's own path — the same function the evaluator calls.
        var compiled = CompiledRule.From(rule);

        using var db = await _dbFactory.CreateDbContextAsync(ct);

        // The variables are loaded once per run and shared by every event, so all rows read the
        // same values.
        var variables = await RuleEvaluationEngine.LoadVariablesAsync(db, new EvaluationContext(
            SensorType.Unknown, null, "", "", DateTime.UtcNow, tenantId, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            EvaluationKind.SensorReading, null, false, null, null, null, null, null, null));

        // If the rule opens with an AND group, its operands are what a user means by "each condition" — name each one against the event and
        // show what it said, not only what the whole came to.
        var group = compiled.Condition as LogicalGroup;
        // Only a top-level AND is split into its operands. An OR, or a single node, is shown as
        // one entry, and a rule with no condition shows none.
        var topLevel = group is not null && LogicalOperators.Normalize(group.Operator) == "AND"
            ? (IReadOnlyList<ConditionNode>)group.Nodes
            : compiled.Condition is null ? new List<ConditionNode>() : new List<ConditionNode> { compiled.Condition };

        // The schedule itself, replayed: what the switch would have done inside the window, against the branch it feeds.
        if (compiled.Scope is { IsScheduleTrigger: true })
            return await RunScheduleAsync(tenantId, compiled, topLevel, hours, limit, names, db, variables, ct);

        var since = DateTime.UtcNow.AddHours(-hours);
        var q = db.NormalizedEvents.AsNoTracking().Where(e => e.TenantId == tenantId && e.Timestamp >= since);
        // Events with no site are kept alongside the rule's own site; the loop below sorts them
        // out.
        if (rule.SiteId is int s) q = q.Where(e => e.SiteId == s || e.SiteId == null);

        // At most 200 and at least 1 event, newest first. Example: a limit of 0 still returns one
        // event, and a limit of 500 returns 200.
        var events = await q.OrderByDescending(e => e.Timestamp).Take(Math.Clamp(limit, 1, 200)).ToListAsync(ct);

        var rows = new List<Row>(events.Count);
        var fired = 0;
        foreach (var ev in events)
        {
            ct.ThrowIfCancellationRequested();
            var ctx = ContextFor(ev, tenantId);

            // Arming and scope are read exactly as the evaluator reads them — with the arming state the profile was applied under. A rule on a profile
            // does not fire on every event of the site, it fires on the events of that profile while it was applied; the first version of the replay
            // put every arming event on the site under every profiled rule, and answered "would fire" for a profile applied nowhere.
            if (ctx.Kind == EvaluationKind.Arming && _arming is not null && ev.SiteId is int av)
            {
                var arming = await _arming.ForTenantAsync(tenantId, ct);
                // The profile is matched by name, ignoring case, against the event's source. If no
                // profile on the site matches, ProfileId is null and the scope decides on that.
                ctx = ctx with { ProfileId = arming.ForSite(av).FirstOrDefault(p =>
                    string.Equals(p.Name, ev.SourceName, StringComparison.OrdinalIgnoreCase))?.Id };
            }
            // An event on another site is out of scope before the scope is consulted; an event
            // with no site passes here and is left to the scope check.
            if (rule.SiteId is int site && ev.SiteId is int evSite && evSite != site) { rows.Add(new Row(ev, false, null, Array.Empty<LeafResult>(), null)); continue; }
            // Without a scope, every event except an arming event counts as in scope, so an
            // unscoped rule never reports arming events as firing.
            var inScope = compiled.Scope?.Matches(ctx) ?? ctx.Kind != EvaluationKind.Arming;
            if (!inScope) { rows.Add(new Row(ev, false, null, Array.Empty<LeafResult>(), null)); continue; }

            rows.Add(await EvaluateAsync(ev, ctx, rule, compiled, topLevel, names, db, variables));
            if (rows[^1].Result == true) fired++;
        }

        // EventsConsidered counts every event fetched, in scope or not, so it can exceed the
        // number that were evaluated.
        return new Report(rows, events.Count, fired);
    }

    /// The schedule's own replay. The edges are rebuilt from the schedule itself — hours and zone — over `[now − hours, now]`, paired with the
    /// instant each belongs to, and newest first. Building them from the zone rather than reading the sensor's occurrence table is deliberate: the
    /// table names only off→on starts and holds what physically happened, and a replay that read it would report a 08:00–22:00 weekday daylight
    /// branch as switchable all night on every night it has no record for. The branch's own context takes over once the run reaches it: arming and
    /// domain scope are checked there, so a schedule naming a domain the switch is not in reports the reason rather than a firing.
    private async Task<Report> RunScheduleAsync(int tenantId, CompiledRule compiled, IReadOnlyList<ConditionNode> topLevel, int hours, int limit,
        RuleNames? names, ApplicationDbContext db, Dictionary<string, string> variables, CancellationToken ct)
    {
        var switches = new List<(CompiledSchedule Schedule, ScheduleTransition Transition)>();
        // Without the schedule cache or the zone service there are no switches, and the report is
        // empty rather than an error.
        if (_schedules is not null && _zones is not null)
        {
            var now = DateTime.UtcNow;
            var tenantZone = _zones.Get(tenantId);
            var loaded = await _schedules.ForTenantAsync(tenantId, ct);
            // Distinct keeps a schedule listed twice from producing each switch twice. A schedule
            // id that is not loaded is skipped without a row.
            foreach (var id in compiled.Scope!.ScheduleIds.Distinct())
            {
                if (!loaded.TryGetValue(id, out var s)) continue;
                // Each schedule's own zone is used, falling back to the tenant's, so edges land on
                // the local hours the schedule names.
                foreach (var t in ScheduleEvaluator.Transitions(s.Definition, now.AddHours(-hours), now, s.ZoneFor(tenantZone)))
                    switches.Add((s, t));
            }
        }

        // The switches from all schedules are merged and only the newest ones are kept, under the
        // same 1 to 200 bound as events.
        var chosen = switches.OrderByDescending(s => s.Transition.AtUtc).Take(Math.Clamp(limit, 1, 200)).ToList();

        // A branch keyed to readings is not one a schedule switch can stand in for — the record it would read is not there. Considered, and reported
        // as unable rather than silently run as nothing.
        var readsEvents = RuleAnalysis.EventLeaves(compiled.Condition).Any();

        var rows = new List<Row>(chosen.Count);
        var fired = 0;
        foreach (var (s, t) in chosen)
        {
            ct.ThrowIfCancellationRequested();

            // The context comes from the same function the live path builds it with, so a switch rule and its dry run cannot read the
            // window's time differently.
            var ev = new NormalizedEvent
            {
                TenantId = tenantId, Timestamp = t.AtUtc, SourceName = s.Name,
                EventType = ScheduleEvents.EventType(t.Edge), Nature = EventNature.OpenClose, Domain = "Automation", SiteId = compiled.SiteId,
            };
            var ctx = ScheduleEvents.ContextFor(compiled, s, t);
            // A switch outside the rule's scope is reported as not in scope, not as a miss.
            if (!compiled.Scope!.Matches(ctx)) { rows.Add(new Row(ev, false, null, Array.Empty<LeafResult>(), null)); continue; }
            // This row is in scope but has no result, so it never counts toward WouldFire.
            if (readsEvents) { rows.Add(new Row(ev, true, null, Array.Empty<LeafResult>(), "The rule reads an incoming event, which a schedule switch does not have.")); continue; }

            // The same function the live evaluator runs per event.
            var row = await EvaluateAsync(ev, ctx, new Rule { Id = compiled.Id }, compiled, topLevel, names, db, variables);
            if (row.Result == true) fired++;
            rows.Add(row);
        }

        // Here the count is of switches chosen, including those out of scope or unable to run.
        return new Report(rows, chosen.Count, fired);
    }

    private async Task<Row> EvaluateAsync(NormalizedEvent ev, EvaluationContext ctx, Rule rule, CompiledRule compiled,
        IReadOnlyList<ConditionNode> topLevel, RuleNames? names, ApplicationDbContext db, Dictionary<string, string> variables)
    {
        try
        {
            var leaves = new List<LeafResult>();
            foreach (var n in topLevel)
                leaves.Add(new LeafResult(RuleText.Describe(n, names), await _engine.EvaluateNodeAsync(n, ctx with { RuleId = rule.Id }, db, variables)));

            // The whole condition is evaluated separately, so Result is the engine's answer and is
            // not derived from the leaves.
            var result = await _engine.EvaluateConditionAsync(compiled, ctx, db, variables);
            return new Row(ev, true, result, leaves, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The context is shared across rows, so staged changes must be dropped or they would
            // carry into the next evaluation.
            db.ChangeTracker.Clear(); // evaluation may have staged writes — a preview never persists
            return new Row(ev, true, null, Array.Empty<LeafResult>(), ex.Message);
        }
    }

    internal EvaluationContext ContextFor(NormalizedEvent ev, int tenantId)
    {
        var entry = ev.SensorId is int sid ? _sensors.GetById(sid) : null;
        // An unparseable payload still yields an empty list, not null, so an ObjectDetected or
        // ObjectCleared event is always classified as Detection even when it names no object.
        var detections = IsDetectionEvent(ev) ? DetectionsFor(DetectionEventPayload.Parse(ev.RawPayload)) : null;
        // Order matters: the first match wins, so a detection event is never treated as arming,
        // and an event with both a panel and a person is classified as Panel.
        var kind = detections is not null ? EvaluationKind.Detection
            : TriggerScope.ArmingEventTypes.Contains(ev.EventType, StringComparer.OrdinalIgnoreCase) ? EvaluationKind.Arming
            : ev.PanelId is not null ? EvaluationKind.PanelEvent
            : ev.PersonId is not null ? EvaluationKind.PersonEvent
            : ev.CameraImageId is not null ? EvaluationKind.CameraImage
            : EvaluationKind.SensorReading;

        // Any nature other than Alarm or Restore leaves the value null rather than guessing one.
        double? byNature = ev.Nature == EventNature.Alarm ? 1 : ev.Nature == EventNature.Restore ? 0 : null;
        // A stored numeric value wins; otherwise the best detection score; otherwise Alarm reads
        // as 1 and Restore as 0. Example: detections scored 0.4 and 0.9 give 0.9. An empty detection
        // list falls through to the nature value.
        var value = ev.NumericValue ?? (detections is { Count: > 0 } ? detections.Max(d => d.Score) : byNature);

        return new EvaluationContext(
            entry?.Type ?? (ev.PersonId is not null ? SensorType.PulseTracker : SensorType.Unknown),
            value,
            ev.SourceName ?? entry?.Name ?? "",
            ev.NumericUnit ?? entry?.Unit ?? "",
            ev.Timestamp,
            tenantId,
            ev.SiteId ?? entry?.SiteId,
            ev.SensorId,
            ev.PersonId,
            ev.PersonId is not null ? ev.SourceName : null,
            ev.Latitude,
            ev.Longitude,
            null,
            ev.PanelId,
            ev.PanelId is not null ? ev.Domain : null,
            ev.Nature,
            ev.EventType,
            ev.Category,
            ev.Severity,
            ev.Id,
            ev.SensorReadingId,
            kind,
            ev.ZoneNumber,
            ev.IsVerifiedAlarm,
            null,
            null,
            detections,
            null,
            null,
            null);
    }

    private static bool IsDetectionEvent(NormalizedEvent ev) =>
        string.Equals(ev.EventType, "ObjectDetected", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ev.EventType, "ObjectCleared", StringComparison.OrdinalIgnoreCase);

    private static IReadOnlyList<DetectedObject> DetectionsFor(DetectionEventPayload? payload) =>
        payload is null ? Array.Empty<DetectedObject>() : RuleEvaluationEngine.DetectionsFor(payload);
}
