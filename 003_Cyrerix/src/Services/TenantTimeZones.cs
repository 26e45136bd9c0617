using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Tenant time-zone lookup.
///
/// Tenant.TimeZoneId holds a zone id (IANA, Windows ids are found too). Timestamps
/// persist as UTC and are converted at the display boundary via
/// <see cref="TenantClock.ToLocal"/>.
/// </summary>
public sealed class TenantTimeZones
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<TenantTimeZones> _log;
    private readonly ConcurrentDictionary<int, TimeZoneInfo> _cache = new();

    public TenantTimeZones(IDbContextFactory<ApplicationDbContext> dbFactory,
        ILogger<TenantTimeZones> log)
    {
        _dbFactory = dbFactory;
        _log = log;
    }

    /// <summary>Parsed zone, cached per tenant. tenantId 0 (no tenant info) → UTC,
    /// never cached.</summary>
    public TimeZoneInfo Get(int tenantId)
    {
        // Tenant 0 means the claim was missing or unparseable; returning early keeps a shared UTC
        // entry out of the cache.
        if (tenantId == 0) return TimeZoneInfo.Utc;
        // The factory can run more than once under contention, each time with its own DB read;
        // only one result is kept. A cached zone stays until Set replaces it.
        return _cache.GetOrAdd(tenantId, id =>
        {
            using var db = _dbFactory.CreateDbContext();
            // A missing tenant row gives a null zone id, which Parse maps to UTC, and that UTC
            // result is then cached.
            var zone = db.Tenants.Where(t => t.Id == id).Select(t => t.TimeZoneId).FirstOrDefault();
            return Parse(zone, id);
        });
    }

    /// <summary>Replaces the cached zone after a tenant's zone changed.</summary>
    public void Set(int tenantId, string zoneId) => _cache[tenantId] = Parse(zoneId, tenantId);

    /// <summary>
    /// Parses a zone id or falls back to UTC with a warning for unknown ids.
    /// Never throws.
    /// </summary>
    public TimeZoneInfo Parse(string? zoneId, int tenantId = 0)
    {
        if (string.IsNullOrWhiteSpace(zoneId)) return TimeZoneInfo.Utc;
        if (TryFind(zoneId, out var tz)) return tz;
        _log.LogWarning("Tenant {TenantId} has unknown time zone '{Zone}' — using UTC",
            tenantId, zoneId);
        return TimeZoneInfo.Utc;
    }

    /// <summary>System zone lookup by the trimmed id; UTC when not found.</summary>
    public static bool TryFind(string zoneId, out TimeZoneInfo tz)
    {
        // On .NET both IANA and Windows ids resolve here, so stored ids of either kind work.
        if (TimeZoneInfo.TryFindSystemTimeZoneById(zoneId.Trim(), out var found) && found != null)
        {
            tz = found;
            return true;
        }
        tz = TimeZoneInfo.Utc;
        return false;
    }

    private static readonly Lazy<IReadOnlyList<(string Id, string Display)>> _choices = new(BuildChoices);

    /// <summary>Dropdown built from the system's zone database (no network).
    /// Keyed by IANA id where known. Built once.</summary>
    public static IReadOnlyList<(string Id, string Display)> Choices() => _choices.Value;

    private static IReadOnlyList<(string Id, string Display)> BuildChoices() =>
        TimeZoneInfo.GetSystemTimeZones()
            .Select(z =>
            {
                // Windows ids are converted to IANA where a mapping exists, so the stored value
                // matches the kind of id this list offers.
                var id = z.HasIanaId ? z.Id
                    : (TimeZoneInfo.TryConvertWindowsIdToIanaId(z.Id, out var iana) ? iana! : z.Id);
                return (Id: id,
                    Display: $"(UTC{(z.BaseUtcOffset < TimeSpan.Zero ? "-" : "+")}{z.BaseUtcOffset:hh\\:mm}) "
                             + z.DisplayName.Replace("(UTC", "(").TrimStart(),
                    z.BaseUtcOffset);
            })
            .OrderBy(x => x.BaseUtcOffset)
            .ThenBy(x => x.Display)
            .Select(x => (x.Id, x.Display))
            .Distinct()
            .ToList();
}

/// <summary>
/// Scoped (per-circuit) zone + now accessor for the Blazor UI. Resolving the zone is
/// a synchronous cache lookup by design: components read <see cref="Zone"/> in sync
/// rendering paths. Call <see cref="EnsureAsync"/> on page init to guarantee
/// resolution from the auth state.
/// </summary>
public sealed class TenantClock
{
    private readonly AuthenticationStateProvider _auth;
    private readonly TenantTimeZones _zones;
    private TimeZoneInfo? _zone;
    private int _tenantId;

    public TenantClock(AuthenticationStateProvider auth, TenantTimeZones zones)
    {
        _auth = auth;
        _zones = zones;
    }

    /// <summary>
    /// Falls back to UTC when auth state isn't ready yet; that result is not stored, so a later
    /// read tries again.
    /// </summary>
    public TimeZoneInfo Zone => _zone ?? TryResolveSync() ?? TimeZoneInfo.Utc;
    public int TenantId => _tenantId;

    /// <summary>Current local time in the tenant zone.</summary>
    public DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone);
    public DateTime Today => Now.Date;

    /// <summary>Display boundary: UTC instant → tenant-local wall clock.</summary>
    public DateTime ToLocal(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(
            utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc),
            Zone);

    /// <summary>Input boundary: tenant-local wall clock → UTC instant.</summary>
    public DateTime ToUtc(DateTime local) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), Zone);

    /// <summary>Resolves zone + tenant id from the auth state (authoritative).</summary>
    public async Task EnsureAsync()
    {
        Apply(await _auth.GetAuthenticationStateAsync());
    }

    /// <summary>
    /// Drops the resolved zone so that, after a tenant switch or a zone edit, the zone is resolved
    /// again from current auth state.
    /// </summary>
    public void Refresh()
    {
        _zone = null;
        TryResolveSync();
    }

    private TimeZoneInfo? TryResolveSync()
    {
        var task = _auth.GetAuthenticationStateAsync();
        // Never blocks: reading Result is only done after the task has already completed
        // successfully, so a pending auth state just yields null.
        if (!task.IsCompletedSuccessfully) return null;
        Apply(task.Result);
        return _zone;
    }

    private void Apply(AuthenticationState state)
    {
        var claim = state.User.FindFirstValue("tenant_id");
        // A missing or non-numeric claim maps to tenant 0, which Get answers with UTC.
        _tenantId = int.TryParse(claim, out var id) ? id : 0;
        _zone = _zones.Get(_tenantId);
    }
}

public static class TenantTimeExtensions
{
    /// <summary>UTC instant → tenant-local wall clock.</summary>
    public static DateTime ToTenantTime(this DateTime utc, TenantClock clock) => clock.ToLocal(utc);

    /// <summary>UTC instant → wall clock in <paramref name="zone"/>.</summary>
    public static DateTime ToTenantTime(this DateTime utc, TimeZoneInfo zone)
        => TimeZoneInfo.ConvertTimeFromUtc(
            utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc),
            zone);
}
