using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// Maps a sensor or person token to its owning tenant, so request-rate
/// partitioning does not hit the database on a forged-token request.
///
/// The cache holds only (token -> tenantId) pairs for Sensor and Person rows.
/// Tokens that are not in the cache fall back to a partition keyed by the
/// token itself, so a caller still cannot escape limiting by changing tokens.
///
/// Reads are synchronous so the hot rate-limiter path never blocks on a
/// database round trip. Entries are loaded from the database via `LoadAsync`.
public sealed class TenantTokenCache
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, int> _cache = new();

    public void Register(Guid token, int tenantId)
    {
        // Empty tokens and tenant id 0 are ignored, so they always resolve to a token partition
        // rather than a tenant partition.
        if (token == Guid.Empty || tenantId == 0) return;
        _cache[token] = tenantId;
    }

    public void Remove(Guid token)
        => _cache.TryRemove(token, out _);

    /// Resolves the partition key for the rate limiter: tenant id when the token
    /// is known, otherwise the token itself under a distinct namespace.
    public string GetPartitionKey(Guid token)
    {
        // An unknown token gets its own partition under a separate "token:" prefix, so it can
        // never share a bucket with a tenant id.
        if (!_cache.TryGetValue(token, out var tenantId))
            return "token:" + token.ToString("N");
        return "tenant:" + tenantId;
    }

    /// Loads every sensor and person token into the cache.
    public async Task LoadAsync(IDbContextFactory<ApplicationDbContext> dbFactory)
    {
        using var db = await dbFactory.CreateDbContextAsync();

        // Only sensors attached to a site are read here; their tenant comes from the site.
        var sites = await db.Sensors
            .Where(s => s.Token != Guid.Empty && s.SiteId != null)
            .Select(s => new { s.Token, TenantId = s.Site!.TenantId })
            .ToListAsync();
        foreach (var row in sites)
            if (row.TenantId != 0) _cache[row.Token] = row.TenantId;

        // Person trackers are read in a second pass. A token that also matched a site above is
        // overwritten with the person's tenant.
        var people = await db.Sensors
            .Where(s => s.Token != Guid.Empty && s.PersonId != null && s.Type == SensorType.PulseTracker)
            .Select(s => new { s.Token, TenantId = s.Person!.TenantId })
            .ToListAsync();
        // Rows whose tenant id is 0 are skipped, matching the rule in Register.
        foreach (var row in people)
            if (row.TenantId != 0) _cache[row.Token] = row.TenantId;

        // Include the persons' own tokens so rate limiting covers directly
        // assigned tokens too.
        var orphanPersons = await db.Persons
            .Where(p => p.Token != Guid.Empty && p.TenantId != 0)
            .Select(p => new { p.Token, p.TenantId })
            .ToListAsync();
        // Entries are only added or overwritten, never cleared, so tokens removed from the
        // database stay cached until Remove is called.
        foreach (var row in orphanPersons)
            _cache[row.Token] = row.TenantId;
    }
}
