using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

using System.Text.Json;

namespace Cyrerix.Services
{
    /// <summary>
    /// Pure analysis of a <see cref="ConditionNode"/> tree. No I/O, no
    /// database, no clock — everything here is strictly a question about
    /// the tree itself.
    /// </summary>
    public static class RuleAnalysis
    {
        /// <summary>
        /// Depth-first walk of every leaf in a tree. A bare leaf (valid for
        /// <see cref="Rule.TriggerCondition"/>) is its own single element.
        /// </summary>
        public static IEnumerable<ConditionNode> Leaves(ConditionNode? node)
        {
            // A null tree has no leaves, so every caller sees an empty sequence rather than a null
            // check.
            if (node is null) yield break;
            if (node is LogicalGroup group)
            {
                // Groups can nest, so recursion flattens them; an empty group contributes no
                // leaves.
                foreach (var child in group.Nodes)
                    foreach (var leaf in Leaves(child))
                        yield return leaf;
            }
            else
            {
                yield return node;
            }
        }

        /// <summary>
        /// True for leaves whose whole question is "how long has X been this
        /// way" — these can only become true while the tenant is quiet, so
        /// the engine must keep sweeping them on its own slow tick rather than
        /// waiting for an event. Also true for a history leaf with
        /// MustBeAbsent set.
        /// </summary>
        public static bool IsTimerLeaf(ConditionNode leaf) =>
            leaf is SensorOfflineDurationCondition
                 or PersonLastSeenCondition
                 or PersonStationaryCondition
                 or IncidentAgeDurationCondition
                 or HistoryCondition { MustBeAbsent: true };

        /// <summary>
        /// True for leaves that only change value when something happens, so
        /// a rule containing no timer leaves can stay dormant between events
        /// instead of costing a scan every minute forever.
        /// </summary>
        public static bool IsEventLeaf(ConditionNode leaf) =>
            leaf is SensorTypeCondition
                 or ThresholdCondition
                 or ValueRateCondition
                 or EventFrequencyCondition
                 or ObjectDetectedCondition
                 or HistoryCondition { MustBeAbsent: false };

        /// <summary>Every event leaf in a tree.</summary>
        public static IEnumerable<ConditionNode> EventLeaves(ConditionNode? condition) =>
            Leaves(condition).Where(IsEventLeaf);

        /// <summary>
        /// Whether this rule needs scheduled sweeps at all. A rule triggered
        /// by a schedule window or rearmed on a schedule never does; a rule
        /// that fires while its condition holds always does. Otherwise any
        /// timer leaf needs the tick, and a condition with no event leaves
        /// needs it only when the scope specifies nothing.
        /// </summary>
        /// <param name="condition">The state being asked about.</param>
        /// <param name="scope">
        /// The trigger/arming columns, or null when the caller has no question
        /// about them.
        /// </param>
        /// <remarks>
        /// The schedule window must come out FIRST, before the condition is
        /// read: a schedule rule keeps its original condition, which may still
        /// hold a timer leaf.
        /// </remarks>
        public static bool NeedsTimer(ConditionNode? condition, TriggerScope? scope)
        {
            // A schedule or arming scope decides the answer before the condition is read, since
            // such a rule can keep a timer leaf in its stored condition.
            if (scope is not null && scope.IsScheduleTrigger) return false;
            if (scope is not null && scope.IsArmingTrigger) return false;

            // A rule that acts while its condition holds has to be re-judged
            // on the tick, otherwise it would never be tested between events.
            if (scope is not null && scope.WhenConditionHolds) return true;

            // Materialised once because the walk below is queried twice and Leaves is a lazy
            // iterator that would re-walk the tree on each Any.
            var leaves = Leaves(condition).ToList();
            // One timer leaf is enough even beside event leaves: the event side alone could never
            // see the duration elapse while the tenant is quiet.
            if (leaves.Any(IsTimerLeaf)) return true;

            // No condition at all never needs the tick.
            return condition is not null
                && !leaves.Any(IsEventLeaf)
                && (scope is null || scope.IsEmpty);
        }

        /// <summary>
        /// What a rule's walk is about, for choosing which timer tick drives
        /// it.
        /// </summary>
        public enum Target { Site, Sensor, Person }

        /// <summary>
        /// The narrowest kind of thing any leaf in the tree is about. Person
        /// wins over Sensor wins over Site.
        /// </summary>
        public static Target TargetOf(ConditionNode? condition)
        {
            var leaves = Leaves(condition).ToList();
            // Order of these checks is the precedence: a tree mixing a person leaf and a sensor
            // leaf is a Person rule, and a tree with neither, including a null condition, falls
            // through to Site.
            if (leaves.Any(l => l is PersonLastSeenCondition or PersonStationaryCondition
                             or PersonStateCondition or GeofenceCondition))
                return Target.Person;
            if (leaves.Any(l => l is SensorOfflineDurationCondition or SensorStateCondition))
                return Target.Sensor;
            return Target.Site;
        }

        /// <summary>
        /// The longest duration threshold anywhere in the tree, for deciding
        /// whether the history query needs to look back that far at all.
        /// </summary>
        public static int MaxDurationMinutes(ConditionNode? condition)
        {
            var max = 0;
            foreach (var l in Leaves(condition))
            {
                // Only timer-style leaves contribute; event leaves and anything unknown count as
                // 0, so a tree with no timer leaf, or a null tree, yields 0. For offline 15 and
                // absent-within 60 the result is 60.
                var n = l switch
                    {
                        SensorOfflineDurationCondition c => c.MinMinutes,
                        PersonLastSeenCondition c        => c.OlderThanMinutes,
                        PersonStationaryCondition c      => c.MinMinutes,
                        IncidentAgeDurationCondition c   => c.MinMinutes,
                        HistoryCondition { MustBeAbsent: true } c => c.WithinMinutes,
                        _ => 0,
                    };
                if (n > max) max = n;
            }
            return max;
        }

        /// <summary>
        /// Whether any of the actions is of the given type.
        /// </summary>
        public static bool Has(IEnumerable<RuleActionItem> actions, ActionType type) =>
            actions.Any(a => a.ActionType == type);
    }

    /// <summary>
    /// A rule row with its JSON fields parsed once, ready to evaluate.
    /// </summary>
    /// <remarks>
    /// <see cref="RuleCache"/> owns these and reloads on change.
    /// </remarks>
    public sealed record CompiledRule(
        Rule Rule,
        TriggerScope? Scope,
        ConditionNode? Condition,
        List<RuleActionItem> Then,
        List<RuleActionItem> Else,
        bool NeedsTimer,
        RuleAnalysis.Target TimerTarget,
        string? ParseError)
    {
        /// <summary>
        /// Parse a row. A row whose JSON will not read never evaluates — it
        /// cannot be made to mean anything sensible — but it must neither
        /// block the tenant's other rules nor be forgotten, so the failure is
        /// carried rather than thrown.
        /// </summary>
        public static CompiledRule From(Rule rule)
        {
            // Only JSON reading failures are turned into a carried error; any other exception
            // still propagates and aborts the whole tenant's compile.
            try
            {
                var scope = rule.GetTriggerScope();
                var condition = rule.GetCondition();
                return new CompiledRule(
                    rule,
                    scope,
                    condition,
                    rule.GetThenActions(),
                    rule.GetElseActions(),
                    RuleAnalysis.NeedsTimer(condition, scope),
                    RuleAnalysis.TargetOf(condition),
                    null);
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
                // Else is left null here while Then is an empty list, so nothing may read Else on
                // a failed rule; IsEnabled is false whenever ParseError is set, which keeps
                // evaluation away from it.
                return new CompiledRule(rule, null, null, new(), null!, false,
                    RuleAnalysis.Target.Site, e.Message);
            }
        }

        public int Id => Rule.Id;
        public int TenantId => Rule.TenantId;
        public int? SiteId => Rule.SiteId;
        public string Name => Rule.Name;

        /// <summary>
        /// Enabled and readable. A rule that failed to parse is excluded the
        /// same way a disabled one is — there is nothing to evaluate.
        /// </summary>
        public bool IsEnabled => Rule.IsEnabled && ParseError is null;
    }

    /// <summary>
    /// Every tenant's effective rules, read once and reloaded only on change.
    /// </summary>
    /// <remarks>
    /// This caches the <i>database</i>, not a computed answer.
    /// Invalidation is explicit rather than TTL'd: callers that change rule
    /// rows call <see cref="Invalidate"/>.
    /// </remarks>
    public sealed class RuleCache
    {
        private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
        private readonly ILogger<RuleCache> _log;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, IReadOnlyList<CompiledRule>> _byTenant = new();

        public RuleCache(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<RuleCache> log)
        {
            _dbFactory = dbFactory;
            _log = log;
        }

        /// <summary>Tenants that currently have a cached entry.</summary>
        public IReadOnlyCollection<int> TenantIds => _byTenant.Keys.ToList();

        /// <summary>
        /// The tenant's rules in evaluation order (ascending id), parsing on a
        /// miss. Lock-free on a hit.
        /// </summary>
        public async ValueTask<IReadOnlyList<CompiledRule>> ForTenantAsync(int tenantId, CancellationToken ct = default)
        {
            // A hit returns whatever list was stored last, even if rows have since changed, until
            // Invalidate or a reload replaces it.
            if (_byTenant.TryGetValue(tenantId, out var hit))
                return hit;

            // Two concurrent misses both read and both insert; the second
            // write wins, which is fine — they read the same rows.
            return await ReloadTenantAsync(tenantId, ct);
        }

        /// <summary>Re-read one tenant and cache the parsed result.</summary>
        public async Task<IReadOnlyList<CompiledRule>> ReloadTenantAsync(int tenantId, CancellationToken ct = default)
        {
            // A fresh context per reload, because the cache is shared across concurrent callers
            // and a context must not be.
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            var rules = await db.Rules.AsNoTracking()
                .Where(r => r.TenantId == tenantId)
                .OrderBy(r => r.Id)
                .ToListAsync(ct);
            var compiled = Compile(rules);
            // Overwrites unconditionally, so a reload racing an Invalidate can put back rows read
            // before the change.
            _byTenant[tenantId] = compiled;
            return compiled;
        }

        /// <summary>
        /// Populate from the database for every tenant at once.
        /// </summary>
        public async Task LoadAllAsync(CancellationToken ct = default)
        {
            using var db = await _dbFactory.CreateDbContextAsync(ct);
            // One query ordered by id, so each group keeps ascending-id order after GroupBy.
            var rules = await db.Rules.AsNoTracking().OrderBy(r => r.Id).ToListAsync(ct);
            // Tenants with no rules get no entry here; their first read misses and reloads an
            // empty list.
            foreach (var byTenant in rules.GroupBy(r => r.TenantId))
                _byTenant[byTenant.Key] = Compile(byTenant);
            // The tenant count is of the whole dictionary, so it includes tenants cached before
            // this load.
            _log.LogInformation("Rule cache loaded: {Rules} rule(s) across {Tenants} tenant(s)",
                rules.Count, _byTenant.Count);
        }

        /// <summary>Forget a tenant; the next read reloads. Cheap on purpose.</summary>
        public void Invalidate(int tenantId)
        {
            // Removal rather than reload keeps this call free of database work; a missing key is
            // ignored.
            _byTenant.TryRemove(tenantId, out _);
        }

        /// <summary>
        /// Enabled timer-driven rules for every cached tenant.
        /// </summary>
        /// <remarks>
        /// Keyed on <see cref="RuleAnalysis.NeedsTimer"/>.
        /// </remarks>
        public IEnumerable<CompiledRule> TimerRules() =>
            _byTenant.Values
                .SelectMany(list => list)
                .Where(r => r.IsEnabled && r.NeedsTimer);

        private IReadOnlyList<CompiledRule> Compile(IEnumerable<Rule> rules)
        {
            var list = new List<CompiledRule>();
            foreach (var rule in rules)
            {
                var compiled = CompiledRule.From(rule);
                // Broken rules are logged on every compile yet still added, so they stay visible
                // in the list while IsEnabled keeps them out of evaluation.
                if (compiled.ParseError is not null)
                    _log.LogWarning("Rule {RuleId} '{Name}' has unreadable JSON and is skipped: {Error}",
                        rule.Id, rule.Name, compiled.ParseError);
                list.Add(compiled);
            }
            return list;
        }
    }
}
