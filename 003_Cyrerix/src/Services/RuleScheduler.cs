using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services;

/// <summary>
/// Daemon tick for the rules with a timed dimension. These are conditions on an absent
/// reading (<see cref="RuleAnalysis.Target.Sensor"/>), on a person
/// (<see cref="RuleAnalysis.Target.Person"/>) or on the absence of events
/// (<see cref="RuleAnalysis.Target.Site"/>). The ingest path never re-evaluates
/// a sensor that stays silent — the tick does, on schedule.
///
/// Hysteresis is a <c>(rule, scope)</c> dictionary. The rule fires once on the rising edge.
/// It resolves on the falling edge when the rule asks for it. The dictionary is seeded
/// from the database so a restart does not re-fire everything.
///
/// One DbContext per tenant and per tick, reused for evaluation and actions.
/// </summary>
public sealed class RuleScheduler : BackgroundService
{
    public const int DefaultTickSeconds = 30;
    public const int DefaultStartDelaySeconds = 120;

    /// <summary>Name of this loop.</summary>
    public const string LoopName = "rule-scheduler";

    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly RuleCache _cache;
    private readonly SensorCache _sensors;
    private readonly RuleEvaluationEngine _engine;
    private readonly HeartbeatService? _heartbeat;
    private readonly ServiceLiveness? _liveness;
    private readonly CyrerixMetrics? _metrics;
    private readonly TimeProvider _clock;
    private readonly ILogger<RuleScheduler> _log;
    private readonly TimeSpan _tick;
    private readonly TimeSpan _startDelay;
    private readonly ConcurrentDictionary<(int RuleId, string ScopeKey), bool> _last = new();
    private bool _seeded;
    private DateTime _startedAt;

    /// <summary>Instant of the last completed pass (UTC), null before the first one.</summary>
    public DateTime? LastTickUtc { get; private set; }

    /// <summary>Condition evaluations performed by the last completed pass.</summary>
    public int LastTickEvaluations { get; private set; }

    public RuleScheduler(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        RuleCache cache,
        SensorCache sensors,
        RuleEvaluationEngine engine,
        TimeProvider clock,
        IConfiguration config,
        ILogger<RuleScheduler> log,
        HeartbeatService? heartbeat = null,
        ServiceLiveness? liveness = null,
        CyrerixMetrics? metrics = null)
    {
        _dbFactory = dbFactory;
        _cache = cache;
        _sensors = sensors;
        _engine = engine;
        _clock = clock;
        _log = log;
        _heartbeat = heartbeat;
        _liveness = liveness;
        _metrics = metrics;
        // Tick is held between 5 and 3600 seconds, so a zero or negative setting cannot spin the
        // loop.
        _tick = TimeSpan.FromSeconds(Math.Clamp(config.GetValue("Rules:TickSeconds", DefaultTickSeconds), 5, 3600));
        // Zero is allowed here and means the loop starts at once.
        _startDelay = TimeSpan.FromSeconds(Math.Clamp(config.GetValue("Rules:SchedulerStartDelaySeconds", DefaultStartDelaySeconds), 0, 3600));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _startedAt = _clock.GetUtcNow().UtcDateTime;
        _log.LogInformation("Rule scheduler starts in {Delay} s (tick {Seconds} s)",
            _startDelay.TotalSeconds, _tick.TotalSeconds);

        await ResilientLoop.RunAsync(LoopName, LoopImportance.Required, _tick, TickAsync,
            _log, stoppingToken, _liveness, _clock, startDelay: _startDelay);
    }

    /// <summary>
    /// One pass over every tenant. Public for the tests.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        var began = Stopwatch.GetTimestamp();
        // TickAsync can be called without ExecuteAsync, so the start instant falls back to the
        // first tick for the downtime check.
        if (_startedAt == default)
            _startedAt = now;
        // Seeding runs once, on the first tick, after the start delay, so the rule cache is
        // expected to be filled by then.
        if (!_seeded)
            await SeedAsync(now, ct);

        var evaluations = 0;
        foreach (var tenantId in _cache.TenantIds)
        {
            ct.ThrowIfCancellationRequested();
            var rules = await _cache.ForTenantAsync(tenantId, ct);
            // A rule may be in both lists: timer rules are evaluated per scope, idle rules only
            // get the auto-resolve pass.
            var timerRules = rules.Where(r => r.IsEnabled && r.NeedsTimer).ToList();
            // The pattern is > 0 excludes null, zero and negative delays.
            var idleRules = rules.Where(r => r.IsEnabled && r.Rule.AutoResolveAfterMinutes is > 0).ToList();
            // Tenants without such rules open no DbContext at all.
            if (timerRules.Count == 0 && idleRules.Count == 0)
                continue;

            // One context serves evaluation, fire, resolve and idle work for this tenant; errors
            // clear its tracker instead of replacing it.
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            // The variable snapshot is loaded once per tenant for the tick,
            // not once per sensor.
            var variables = await RuleEvaluationEngine.LoadVariablesAsync(db, new EvaluationContext(
                default, null, "", "", now, tenantId, null, null, null, null, null, null, null, null, null, null, null, null,
                null, null, null, EvaluationKind.SensorReading, null, false, null, null, null, null, null, null));
            foreach (var rule in timerRules)
            {
                foreach (var ctx in await ExpandAsync(rule, now, db, ct))
                {
                    evaluations++;
                    bool result;
                    try
                    {
                        result = await _engine.EvaluateConditionAsync(rule, ctx, db, variables);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The failed evaluation may have left tracked entities; clearing them
                        // keeps the shared context usable for the remaining couples of this
                        // tenant.
                        db.ChangeTracker.Clear();
                        _log.LogWarning(ex, "Rule {RuleId} '{Name}' tick evaluation error", rule.Id, rule.Name);
                        // The state of this couple is left as it was, so a transient error neither
                        // fires nor resolves it.
                        continue;
                    }

                    (int RuleId, string ScopeKey) key = (rule.Id, TriggerScope.ScopeKey(ctx));
                    // An unknown key counts as false, so the first true result for a couple not
                    // seeded from the database is treated as a rising edge.
                    var wasResult = _last.TryGetValue(key, out var was) && was;
                    if (result && !wasResult)
                    {
                        // Only the rising edge is suppressed; the state below is still stored as
                        // true, so the suppressed firing is not repeated on the next tick.
                        if (SuppressedAfterDowntime(rule, now))
                            _log.LogDebug("Rule {RuleId}: tick firing for {Scope} suppressed shortly after downtime",
                                rule.Id, key.ScopeKey);
                        else
                            await SafeAsync(() => _engine.FireAsync(rule, ctx, db, variables, result: true), db, rule);
                    }
                    else if (!result && wasResult && rule.Rule.ResolveOnRestore)
                        await SafeAsync(() => _engine.ResolveOngoingAsync(rule, ctx, db, "system:restore", variables), db, rule);
                    // Written even when the fire or resolve action failed or was suppressed, so a
                    // failed action is not retried while the condition stays true; it is retried
                    // only after a falling then rising edge.
                    _last[key] = result;
                }
            }

            // The idle fall-back runs on the tick for every rule with an auto-resolve delay.
            foreach (var rule in idleRules)
                await SafeAsync(() => _engine.ResolveIdleAsync(rule, now, db), db, rule);
        }
        LastTickUtc = now;
        LastTickEvaluations = evaluations;
        // Evaluations count attempts, including those that threw.
        _metrics?.RuleSchedulerPass(Stopwatch.GetElapsedTime(began), evaluations);
    }

    /// <summary>
    /// An error on the fire or resolve of one couple does not sink the pass.
    /// The couples already evaluated keep their state.
    /// </summary>
    private async Task SafeAsync(
        Func<Task> work, ApplicationDbContext db, CompiledRule rule)
    {
        try { await work(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Drop the entities of the failed half-done step —
            // otherwise the save of the rest of the pass re-raises the same error.
            db.ChangeTracker.Clear();
            _log.LogWarning(ex, "Rule {RuleId} '{Name}' tick action error", rule.Id, rule.Name);
        }
    }

    /// <summary>
    /// A tick firing right after an outage may only be due to the gap itself —
    /// the rule's delay elapsed while the daemon was down. Such a firing is skipped
    /// while <see cref="HeartbeatService.DowntimeGap"/> reports an interruption
    /// and the rule's longest duration window still reaches back before the
    /// daemon started. Only the tick is suppressed.
    /// </summary>
    private bool SuppressedAfterDowntime(CompiledRule rule, DateTime now)
    {
        if (_heartbeat?.DowntimeGap is not { } gap)
            return false;

        // Math.Max keeps the window at least one minute, so a rule with no duration term still
        // gets a short quiet spell after a restart. Example: a 15-minute silence rule started 10
        // minutes ago is suppressed; at 16 minutes it may fire.
        var window = TimeSpan.FromMinutes(Math.Max(1, RuleAnalysis.MaxDurationMinutes(rule.Condition)));
        // _startedAt is the service start, not the end of the gap, so the window counts from when
        // this process came up.
        return now - _startedAt < window;
    }

    /// <summary>
    /// Expands a timer rule into the contexts to evaluate. A sensor-targeted rule gets
    /// one context per sensor, and a person-targeted rule one per person. Any other rule
    /// gets one per site, or a single one when the tenant has no site.
    /// </summary>
    private async Task<List<EvaluationContext>> ExpandAsync(
        CompiledRule rule, DateTime now, ApplicationDbContext db, CancellationToken ct)
    {
        var contexts = new List<EvaluationContext>();
        switch (rule.TimerTarget)
        {
            case RuleAnalysis.Target.Sensor:
                // Geolocation sensors are skipped; person-targeted rules cover positions. A null
                // scope covers every sensor of the tenant or of the rule's site.
                var sensors = _sensors.All.Where(s =>
                    s.TenantId == rule.TenantId && s.Type is not SensorType.PulseTracker &&
                    (rule.SiteId == null || s.SiteId == rule.SiteId) &&
                    (rule.Scope?.CoversSensor(s.Id, s.Type, s.SiteId) ?? true));
                foreach (var e in sensors)
                    contexts.Add(new EvaluationContext(
                        SensorType: e.Type, Value: null,
                        SensorName: e.Name, Unit: e.Unit,
                        UtcNow: now, TenantId: rule.TenantId,
                        SiteId: e.SiteId, SensorId: e.Id, Kind: EvaluationKind.Tick));
                break;

            case RuleAnalysis.Target.Person:
                var people = await db.Persons.AsNoTracking()
                    .Where(p => p.TenantId == rule.TenantId)
                    .Select(p => new { p.Id, p.Name, p.LastLatitude, p.LastLongitude })
                    .ToListAsync(ct);
                foreach (var p in people)
                    if (rule.Scope?.CoversPerson(p.Id) ?? true)
                        contexts.Add(new EvaluationContext(
                            SensorType.PulseTracker, null, p.Name, "",
                            now, rule.TenantId, PersonId: p.Id, PersonName: p.Name,
                            Latitude: p.LastLatitude, Longitude: p.LastLongitude, Kind: EvaluationKind.Tick));
                break;

            default:
            {
                // No site: one aggregated silence for the whole rule. With sites:
                // one context per site.
                var siteIds = rule.SiteId is { } targeted
                    ? [targeted]
                    : await db.Sites.AsNoTracking()
                        .Where(s => s.TenantId == rule.TenantId)
                        .Select(s => s.Id)
                        .ToListAsync(ct);
                // With no site, a single context with a null SiteId stands for the whole tenant.
                if (siteIds.Count == 0)
                    contexts.Add(SiteSilence(rule, null, now));
                else
                    foreach (var siteId in siteIds)
                        contexts.Add(SiteSilence(rule, siteId, now));
                break;
            }
        }
        return contexts;
    }

    private static EvaluationContext SiteSilence(CompiledRule rule, int? siteId, DateTime now) => new(
        default, null, "", "", now, rule.TenantId, SiteId: siteId, Kind: EvaluationKind.Tick);

    /// <summary>
    /// Seeds the states from the open firings so that a restart does not re-fire
    /// everything. For a rule with <see cref="Rule.ResolveOnRestore"/>, a condition that
    /// has meanwhile turned false is resolved at the first tick. Without the seed, a
    /// restart over a permanent condition would refire everything. Only the firings
    /// of the last hour are considered.
    /// </summary>
    private async Task SeedAsync(DateTime now, CancellationToken ct)
    {
        // Set before the query so a failed seed is never retried on later ticks; the scheduler
        // then runs with an empty state and may fire once more per open couple.
        _seeded = true;
        try
        {
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            var since = now.AddHours(-1);
            // With no timer rules the query is skipped, since an empty Contains would match
            // nothing.
            var timerRuleIds = _cache.TimerRules().Select(r => r.Id).ToHashSet();
            if (timerRuleIds.Count > 0)
            {
                var opens = await db.RuleFirings.AsNoTracking()
                    .Where(f => f.IsThen && f.FiredAt >= since && timerRuleIds.Contains(f.RuleId))
                    .Select(f => new { f.RuleId, f.ScopeKey })
                    .Distinct()
                    .ToListAsync(ct);
                foreach (var f in opens)
                    _last[(f.RuleId, f.ScopeKey)] = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Rule scheduler could not seed its state; timer rules may fire once more than needed");
        }
    }
}
