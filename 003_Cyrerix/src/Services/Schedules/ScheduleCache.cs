using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Schedules;

/// <summary>
/// A schedule with its definition decoded and its time zone resolved, so the database row is not parsed
/// on every evaluation.
/// </summary>
public sealed record CompiledSchedule(
    int Id,
    int TenantId,
    string Name,
    string? Description,
    string? TimeZoneId,
    TimeZoneInfo? OwnZone,
    ScheduleDefinition Definition,
    DateTime UpdatedAt,
    string Fingerprint)
{
    /// The zone to evaluate this schedule in: its own, or the tenant's when it has none.
    public TimeZoneInfo ZoneFor(TimeZoneInfo tenantZone) => OwnZone ?? tenantZone;

    /// <summary>Whether this schedule is active at <paramref name="utcNow"/>, judged in <paramref name="tenantZone"/>'s clock.</summary>
    public bool IsActive(DateTime utcNow, TimeZoneInfo tenantZone) =>
        ScheduleEvaluator.IsActive(Definition, utcNow, ZoneFor(tenantZone));
}

/// <summary>
/// The schedules in memory, compiled from the database and replaced on write. Keyed by tenant, like every
/// piece of hot state here.
/// </summary>
public sealed class ScheduleCache
{
    /// <param name="dbFactory">Where the schedules are read from.</param>
    /// <param name="log">Where an unknown zone is reported.</param>
    public ScheduleCache(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<ScheduleCache> log)
    {
        m_DbFactory = dbFactory;
        m_Log = log;
    }

    private readonly IDbContextFactory<ApplicationDbContext> m_DbFactory;
    private readonly ILogger<ScheduleCache> m_Log;

    private readonly ConcurrentDictionary<int, IReadOnlyDictionary<int, CompiledSchedule>> _byTenant = new();

    /// <summary>Id → compiled, for a tenant — loaded from the database on first use.</summary>
    public ValueTask<IReadOnlyDictionary<int, CompiledSchedule>> ForTenantAsync(int tenantId, CancellationToken ct = default) =>
        _byTenant.TryGetValue(tenantId, out var map) ? ValueTask.FromResult(map) : new ValueTask<IReadOnlyDictionary<int, CompiledSchedule>>(ReloadTenantAsync(tenantId, ct));

    /// <summary>One schedule by id within a tenant, or <c>null</c> when the tenant has no such schedule.</summary>
    public async ValueTask<CompiledSchedule?> GetAsync(int tenantId, int scheduleId, CancellationToken ct = default)
    {
        var map = await ForTenantAsync(tenantId, ct);

        return map.GetValueOrDefault(scheduleId);
    }

    /// <summary>Every tenant this cache holds.</summary>
    public IReadOnlyCollection<int> TenantIds => _byTenant.Keys.ToList();

    /// <summary>
    /// Recompile one tenant's schedules from the database and swap them in.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, CompiledSchedule>> ReloadTenantAsync(int tenantId, CancellationToken ct = default)
    {
        using var db = await m_DbFactory.CreateDbContextAsync(ct);

        // The ordering by Id does not affect the result, which is keyed by Id; no tracking is
        // needed because the rows are only read and compiled.
        var rows = await db.Schedules.AsNoTracking().Where(s => s.TenantId == tenantId).OrderBy(s => s.Id).ToListAsync(ct);
        var map = Compile(rows);

        // The whole map is replaced in one write, so a reader sees either the old compiled set or
        // the new one, never a mix.
        _byTenant[tenantId] = map;

        return map;
    }

    /// <summary>
    /// Load every tenant's schedules, grouped by tenant so a tenant's list is never handed to another
    /// tenant's evaluator.
    /// </summary>
    public async Task LoadAllAsync(CancellationToken ct = default)
    {
        using var db = await m_DbFactory.CreateDbContextAsync(ct);

        var rows = await db.Schedules.AsNoTracking().OrderBy(s => s.Id).ToListAsync(ct);

        // A tenant with no schedules gets no entry here, so its first lookup reloads it from the
        // database; LoadAll only adds or replaces tenants and never removes one already held.
        foreach (var group in rows.GroupBy(s => s.TenantId))
            _byTenant[group.Key] = Compile(group);

        m_Log.LogInformation("Schedule cache loaded: {Schedules} schedule(s) across {Tenants} tenant(s)", rows.Count, _byTenant.Count);
    }

    /// <summary>Drop one tenant's compiled schedules; the next lookup reloads them.</summary>
    public void Invalidate(int tenantId) => _byTenant.TryRemove(tenantId, out _);

    /// <summary>Decode every row once, at load, so the hot path reads compiled values and never parses a string.</summary>
    private Dictionary<int, CompiledSchedule> Compile(IEnumerable<Schedule> rows)
    {
        var map = new Dictionary<int, CompiledSchedule>();

        foreach (var row in rows)
        {
            TimeZoneInfo? own = null;

            if (!string.IsNullOrWhiteSpace(row.TimeZoneId))
            {
                // An unknown zone leaves OwnZone null, so ZoneFor falls back to the tenant's zone
                // rather than rejecting the schedule.
                if (TenantTimeZones.TryFind(row.TimeZoneId, out var zone))
                    own = zone;
                else
                    m_Log.LogWarning("Schedule {ScheduleId} '{Name}' names unknown time zone '{Zone}' — following the organisation's zone", row.Id, row.Name, row.TimeZoneId);
            }

            // A definition that fails to parse throws out of Compile, and no part of that tenant's
            // schedules is swapped in.
            var definition = ScheduleDefinition.Parse(row.DefinitionJson);

            // UpdatedAt is marked as UTC because the database value comes back without a kind; the
            // fingerprint joins the raw zone id and the re-serialised definition, so a change to
            // either one changes it.
            map[row.Id] = new CompiledSchedule(row.Id, row.TenantId, row.Name, row.Description, row.TimeZoneId, own, definition, DateTime.SpecifyKind(row.UpdatedAt, DateTimeKind.Utc), $"{row.TimeZoneId}|{definition.ToJson()}");
        }

        return map;
    }
}
