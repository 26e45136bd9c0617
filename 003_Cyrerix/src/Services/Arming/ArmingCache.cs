using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Arming;

/// <summary>
/// Process-wide cache of arming profiles: compiled once, read on the hot path,
/// rebuilt for one tenant at a time when that tenant's data changes.
/// </summary>
public sealed class ArmingCache
{
    private readonly IDbContextFactory<ApplicationDbContext> db;
    private readonly ILogger<ArmingCache> log;
    private readonly ConcurrentDictionary<int, ArmingSnapshot> _byTenant = new();

    public ArmingCache(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<ArmingCache> log)
    {
        db = dbFactory;
        this.log = log;
    }

    /// <summary>Tenants that have a built snapshot.</summary>
    public IReadOnlyCollection<int> TenantIds => _byTenant.Keys.ToList();

    /// <summary>
    /// The tenant's whole snapshot, building it on demand and remembering it.
    /// </summary>
    public async ValueTask<ArmingSnapshot> ForTenantAsync(int tenantId, CancellationToken ct = default)
    {
        // Two callers missing at once both rebuild; the duplicate work is harmless because the
        // later write replaces the earlier.
        if (_byTenant.TryGetValue(tenantId, out var existing)) return existing;
        return await ReloadTenantAsync(tenantId, ct);
    }

    /// <summary>
    /// The cached row for one profile, loading the tenant's data on first use.
    /// Returns null for a profile that does not exist.
    /// </summary>
    public async ValueTask<CachedProfile?> GetAsync(int tenantId, int profileId,
        CancellationToken ct = default)
    {
        var snap = await ForTenantAsync(tenantId, ct);
        // An unknown profile id gives null rather than triggering another reload.
        return snap.Profiles.GetValueOrDefault(profileId);
    }

    /// <summary>
    /// Rebuilds one tenant's snapshot from the database. Only that tenant's profiles
    /// reload, and because a snapshot is immutable the swap is a single dictionary
    /// write (no reader can see it half-built).
    /// </summary>
    public async Task<ArmingSnapshot> ReloadTenantAsync(int tenantId, CancellationToken ct = default)
    {
        using var db = await this.db.CreateDbContextAsync(ct);
        var profiles = await db.ArmingProfiles.AsNoTracking().Where(p => p.TenantId == tenantId)
            .ToListAsync(ct);
        // Members are filtered through their profile's tenant, so a member row whose profile is
        // gone never loads.
        var members = await db.ArmingProfileSensors.AsNoTracking()
            .Join(db.ArmingProfiles.AsNoTracking(), m => m.ProfileId, p => p.Id,
                (m, p) => new { m, p })
            .Where(x => x.p.TenantId == tenantId)
            .Select(x => x.m)
            .ToListAsync(ct);

        var snap = Compile(profiles, members);
        // Last writer wins: two concurrent reloads for one tenant both query and both store, and
        // either result may remain.
        _byTenant[tenantId] = snap;
        return snap;
    }

    /// <summary>Loads every tenant present in the profile table. Idempotent.</summary>
    public async Task LoadAllAsync(CancellationToken ct = default)
    {
        using var db = await this.db.CreateDbContextAsync(ct);
        var profiles = await db.ArmingProfiles.AsNoTracking().ToListAsync(ct);
        var members = await db.ArmingProfileSensors.AsNoTracking().ToListAsync(ct);
        foreach (var tenantProfiles in profiles.GroupBy(p => p.TenantId))
        {
            var ids = tenantProfiles.Select(p => p.Id).ToHashSet();
            _byTenant[tenantProfiles.Key] =
                Compile(tenantProfiles, members.Where(m => ids.Contains(m.ProfileId)));
        }
        // The tenant count includes snapshots already cached before this load, not just those
        // found now.
        log.LogInformation("Arming cache loaded: {Profiles} profile(s) across {Tenants} tenant(s)",
            profiles.Count, _byTenant.Count);
    }

    /// <summary>
    /// Forgets one tenant's snapshot: the next reader rebuilds.
    /// </summary>
    public void Invalidate(int tenantId) => _byTenant.TryRemove(tenantId, out _);

    /// <summary>Pure: one tenant's profiles plus their members, folded into a snapshot.</summary>
    private static ArmingSnapshot Compile(IEnumerable<ArmingProfile> profiles,
        IEnumerable<ArmingProfileSensor> members)
    {
        var byProfile = members.GroupBy(m => m.ProfileId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.SensorId).ToHashSet());
        var cached = profiles.Select(p =>
        {
            // A profile with no member rows still appears, with an empty sensor set.
            var sensors = byProfile.GetValueOrDefault(p.Id) ?? [];
            return new CachedProfile(p.Id, p.TenantId, p.SiteId, p.Name, p.AllowBypass,
                p.ArmedAt is { } at ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : null,
                p.ArmedBy, sensors, ParseBypassed(p.BypassedJson));
        });
        return new ArmingSnapshot(cached);
    }

    /// <summary>
    /// The cache's claim on the wire format: ids are ints, nothing else is accepted.
    /// </summary>
    internal static HashSet<int> ParseBypassed(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // A JSON null yields an empty set, and duplicate ids collapse, so "[3,3]" gives one
            // entry.
            return (JsonSerializer.Deserialize<int[]>(json) ?? []).ToHashSet();
        }
        catch (JsonException)
        {
            // Malformed or non-integer JSON, such as "[\"a\"]", counts as nothing bypassed rather
            // than failing the whole reload.
            return [];
        }
    }
}
