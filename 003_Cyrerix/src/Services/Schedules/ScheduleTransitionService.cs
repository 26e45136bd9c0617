using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services.Schedules;

/// <summary>
/// Runs one pass per tick over every tenant that has schedules. It hands each schedule crossing
/// since the last pass to the enabled rules that start on that schedule, then records how far it
/// got.
/// </summary>
public sealed class ScheduleTransitionService : BackgroundService
{
    public const int DefaultTickSeconds = 10;
    public const int DefaultCatchUpMinutes = 5;

    /// <summary>The name this loop runs under.</summary>
    public const string LoopName = "schedule-transitions";

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ScheduleCache _schedules;
    private readonly RuleCache _rules;
    private readonly RuleEvaluationEngine _engine;
    private readonly TenantTimeZones _zones;
    private readonly TimeProvider _clock;
    private readonly ILogger<ScheduleTransitionService> _log;
    private readonly ServiceLiveness? _liveness;
    private readonly TimeSpan _tick;
    private readonly TimeSpan _catchUp;

    // The first pass after a start reports only what the downtime crossed (catch-up);
    // after that every pass starts where the last one stopped.
    private readonly ConcurrentDictionary<int, Watermark> _marks = new();
    /// <summary>
    /// This is read and set without a lock. That holds only while passes do not overlap.
    /// </summary>
    private bool _started;

    public ScheduleTransitionService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        ScheduleCache schedules,
        RuleCache rules,
        RuleEvaluationEngine engine,
        TenantTimeZones zones,
        TimeProvider clock,
        IConfiguration config,
        ILogger<ScheduleTransitionService> log,
        ServiceLiveness? liveness = null)
    {
        (_dbFactory, _schedules, _rules, _engine, _zones, _clock, _log, _liveness) =
            (dbFactory, schedules, rules, engine, zones, clock, log, liveness);
        // One clamp per knob covers a missing key, a typo and a deliberate zero
        // alike — a zero-length tick would turn the loop into a busy spin.
        // How much downtime is caught up is configurable.
        (_tick, _catchUp) = (
            TimeSpan.FromSeconds(Math.Clamp(config.GetValue(
                "Schedules:TickSeconds", DefaultTickSeconds), 1, 300)),
            TimeSpan.FromMinutes(Math.Clamp(config.GetValue(
                "Schedules:CatchUpMinutes", DefaultCatchUpMinutes), 0, 120)));
    }

    /// <summary>
    /// Discovers schedule switches and hands them to the rules that listen to them,
    /// each tenant in its own time zone.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation(
            "Schedule transitions started (tick {Seconds} s, catch-up {Minutes} min)",
            _tick.TotalSeconds, _catchUp.TotalMinutes);
        // A crossing that is missed goes unreported, unlike the evaluation queue,
        // whose item waits; so the loop survives a failing pass.
        await ResilientLoop.RunAsync(
            LoopName, LoopImportance.Required, _tick,
            TickAsync, _log, stoppingToken, _liveness, _clock);
    }

    /// <summary>
    /// One pass: the crossings since the last one, per schedule that is listened to,
    /// and the rules that listen to it. Public so the transition can be driven without
    /// waiting out a tick.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        // Cut to the millisecond so that a value read back from the store compares equal to the
        // value written. Otherwise a crossing at the same instant could be reported again.
        var now = Truncate(_clock.GetUtcNow().UtcDateTime);
        // Only the first pass after a start may reach back past now. A schedule that first shows
        // up on a later pass starts at now and reports nothing older.
        var firstPass = !_started;
        _started = true;
        // Collects every schedule that still has a listener this pass. The sweep at the end drops
        // the marks of all the others.
        var listened = new HashSet<int>();

        foreach (var tenantId in _schedules.TenantIds)
        {
            ct.ThrowIfCancellationRequested();
            var rules = await _rules.ForTenantAsync(tenantId, ct);

            // Trigger metadata alone decides who listens.
            var listeners = rules
                .Where(r => r.IsEnabled && r.Scope is { IsScheduleTrigger: true }).ToList();
            // With no listening rule, the schedules and zone are never loaded and no context is
            // opened for this tenant.
            if (listeners.Count == 0) continue;

            var map = await _schedules.ForTenantAsync(tenantId, ct);
            var zone = _zones.Get(tenantId);
            // The context is opened lazily, at most once per tenant. It is shared by the watermark
            // read, the hand-overs and the persist, and disposed in the finally.
            ApplicationDbContext? db = null;
            Dictionary<string, string>? variables = null;
            Dictionary<int, DateTime?>? persisted = null;
            try
            {
                foreach (var schedule in map.Values)
                {
                    var due = listeners.Where(
                        r => r.Scope!.ScheduleIds.Contains(schedule.Id)).ToList();
                    if (due.Count == 0) continue;
                    listened.Add(schedule.Id);
                    var scheduleZone = schedule.ZoneFor(zone);

                    // A changed definition or a changed zone makes the old mark meaningless. The
                    // mark restarts instead of replaying crossings computed under the old rules.
                    if (!_marks.TryGetValue(schedule.Id, out var mark)
                        || mark.Fingerprint != schedule.Fingerprint
                        || mark.ZoneId != scheduleZone.Id)
                    {
                        var since = now;
                        // mark is null only when nothing is held in memory. A mark dropped because
                        // its fingerprint changed restarts at now, even on the first pass.
                        if (firstPass && mark is null)
                        {
                            // What the downtime crossed is reported from the stored
                            // watermark, but never further back than the catch-up.
                            db ??= await _dbFactory.CreateDbContextAsync(ct);
                            persisted ??= await ReadWatermarksAsync(db, tenantId, ct);
                            // Example with a 5 min catch-up: stored 09:50, now 10:00 gives a start
                            // of 09:55. Stored 09:58 gives 09:58. Nothing stored, or a zero
                            // catch-up, gives 10:00, so nothing is reported.
                            since = Max(persisted.GetValueOrDefault(schedule.Id) ?? now,
                                now - _catchUp);
                        }
                        mark = new Watermark(schedule.Fingerprint, scheduleZone.Id, since);
                    }

                    var edges = ScheduleEvaluator.Transitions(
                        schedule.Definition, mark.Until, now, scheduleZone);
                    // Without a crossing, neither the database nor the variables are needed.
                    _marks[schedule.Id] = mark with { Until = now };
                    if (edges.Count == 0) continue;

                    db ??= await _dbFactory.CreateDbContextAsync(ct);
                    // Loaded once per tenant and shared by every rule handed a crossing below.
                    variables ??= await RuleEvaluationEngine.LoadVariablesAsync(
                        db, new EvaluationContext(SensorType.Unknown, null, "", "", now, tenantId));
                    // Every crossing goes to every due rule, in the order the evaluator returned
                    // them.
                    foreach (var edge in edges)
                        foreach (var rule in due)
                            await HandAsync(rule, schedule, edge, db, variables, ct);

                    // Once the rules have had their say: a crash between hand-over and
                    // this line repeats the hand-over at most.
                    await PersistAsync(db, tenantId, schedule.Id, now, ct);
                }
            }
            finally { db?.Dispose(); }
        }

        // Forget the marks of schedules nobody listens to any more.
        foreach (var gone in _marks.Keys.Where(id => !listened.Contains(id)).ToList())
            _marks.TryRemove(gone, out _);
    }

    /// <summary>
    /// Hands one crossing to one rule. A fault while the rule is handled names the
    /// rule and returns, so the switches that follow and the next tick are unaffected;
    /// the change tracker is emptied after such a failure.
    /// </summary>
    private async Task HandAsync(
        CompiledRule rule, CompiledSchedule schedule, ScheduleTransition edge,
        ApplicationDbContext db, Dictionary<string, string> variables, CancellationToken ct)
    {
        // ctx.UtcNow is the instant the duplicate check below compares against recorded firings.
        var ctx = ScheduleEvents.ContextFor(rule, schedule, edge);
        try
        {
            // At a schedule's end, a rule that resolves on restore and raises events
            // resolves what it raised instead of being evaluated.
            if (edge.Edge == ScheduleEdge.End
                && rule.Rule.ResolveOnRestore && RuleAnalysis.Has(rule.Then, ActionType.CreateIncident))
            {
                await _engine.ResolveOngoingAsync(rule, ctx, db, "system:schedule", variables);
                return;
            }

            // The end-of-schedule resolve above runs even for rules that do not listen to that
            // edge.
            if (!rule.Scope.ListensTo(edge.Edge)) return;
            if (RuleAnalysis.EventLeaves(rule.Condition).Any())
            {
                // Skipped here, not warned: every crossing would repeat it.
                _log.LogDebug(
                    "Rule {RuleId} reads an event but starts on a schedule; skipped at the {Edge} of schedule {ScheduleId}",
                    rule.Id, edge.Edge, schedule.Id);
                return;
            }

            // A firing already recorded for this rule, scope and instant means the
            // crossing was handled before.
            var key = TriggerScope.ScopeKey(ctx);
            // This is the check that makes a replay after a restart harmless: a repeated crossing
            // finds its earlier firing and stops here.
            if (await db.RuleFirings.AsNoTracking().AnyAsync(
                    f => f.RuleId == rule.Id && f.ScopeKey == key
                        && f.FiredAt == ctx.UtcNow, ct))
            {
                // A pass repeated after a restart does not fire the rule twice.
                _log.LogDebug(
                    "Rule {RuleId}: the {Edge} of schedule {ScheduleId} at {At:o} was already handled",
                    rule.Id, edge.Edge, schedule.Id, edge.AtUtc);
                return;
            }

            await _engine.EvaluateRuleAsync(rule, ctx, db, variables);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Clearing discards whatever the failed rule left pending, so a later rule's save on
            // the shared context does not carry it along.
            db.ChangeTracker.Clear();
            _log.LogWarning(e, "Rule {RuleId} '{Name}' failed at the {Edge} of schedule {ScheduleId}",
                rule.Id, rule.Name, edge.Edge, schedule.Id);
        }
    }

    private static async Task<Dictionary<int, DateTime?>> ReadWatermarksAsync(
        ApplicationDbContext db, int tenantId, CancellationToken ct)
    {
        // The sqlite provider hands every DateTime over as Unspecified; the watermark
        // is stored as UTC and re-read as such.
        var rows = await db.Schedules.AsNoTracking().Where(s => s.TenantId == tenantId)
            .Select(s => new { s.Id, s.EdgeProcessedUntil })
            .ToListAsync(ct);
        // A schedule with no stored value maps to null. The caller then falls back to now, so
        // nothing is caught up for it.
        return rows.ToDictionary(
            r => r.Id,
            r => r.EdgeProcessedUntil is { } stored
                ? DateTime.SpecifyKind(stored, DateTimeKind.Utc)
                : (DateTime?)null);
    }

    /// <summary>
    /// Records how far the switches were handled — guarded, so an older pass finishing
    /// later cannot move the mark back. A failure is logged, not thrown; a restart then
    /// repeats at most the last switch.
    /// </summary>
    private async Task PersistAsync(
        ApplicationDbContext db, int tenantId, int scheduleId, DateTime until,
        CancellationToken ct)
    {
        try
        {
            // The update goes straight to the database and bypasses the change tracker, so a
            // tracker cleared after a failure does not affect it.
            await db.Schedules
                .Where(s => s.Id == scheduleId && s.TenantId == tenantId
                    && (s.EdgeProcessedUntil == null || s.EdgeProcessedUntil < until))
                .ExecuteUpdateAsync(s =>
                    s.SetProperty(x => x.EdgeProcessedUntil, until), ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogWarning(e,
                "Schedule {ScheduleId}: could not record how far its switches were handled; a restart may repeat the last one",
                scheduleId);
        }
    }

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    // Store precision is whole milliseconds, so the current time is cut to a
    // millisecond before it is compared or stored.
    private static DateTime Truncate(DateTime utc) =>
        DateTime.SpecifyKind(
            new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);

    /// <summary>
    /// Until is the exclusive start of the next pass's window. The fingerprint and zone tell
    /// whether it still applies.
    /// </summary>
    private sealed record Watermark(string Fingerprint, string ZoneId, DateTime Until);
}
