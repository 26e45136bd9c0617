/*
 * Provides the service's database work for sign-ins, sensors and readings, tenant time zones,
 * tenant membership and per-site event statistics. Database methods open a short-lived context
 * from the factory and dispose it before returning, so no context is shared between calls. The
 * membership methods run the static rule checks before they write, then change Identity accounts
 * through the supplied user manager. Event statistics add image counts from blob storage to hourly
 * row counts, which come from the optional count cache when it is present.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>
    /// Contexts come from this factory per call rather than being injected directly, so concurrent
    /// calls on one service instance never share a context.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly BlobStorageService _blobs;
    private readonly TenantTokenCache _tokenCache;
    private readonly SensorCache _sensorCache;
    private readonly WriteBuffer _writeBuffer;
    private readonly LatestSnapshotCache _latestSnapshots;
    private readonly ILogger<SensorDataService> _log;
    /// <summary>
    /// The nullable dependencies default to null in the constructor, so any code that uses them
    /// must handle their absence, as GetSiteEventStatsAsync does for the count cache.
    /// </summary>
    private readonly SiteBucketCache? _bucketCache;
    private readonly SiteCountCache? _countCache;
    private readonly RuleCache _ruleCache;
    private readonly IncidentUpdateService? _incidentUpdates;
    private readonly Cyrerix.Services.Detection.LatestDetectionCache? _latestDetections;
    private readonly Cyrerix.Services.Clips.IClipStore? _clips;
    private readonly Cyrerix.Services.Arming.ArmingService? _arming;
    private readonly BridgeConnectionManager? _bridges;
    private readonly CameraAddressPolicy? _cameraPolicy;

    private const int ReadingCap = 5000;
    public const int IncidentTimelineLimit = 500;
    public const int StatsSampleCap = 100000;
    private const int SearchTermLimit = 500;
    private const int SearchIndexedMatchLimit = 2000;

    public SensorDataService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        BlobStorageService blobs,
        TenantTokenCache tokenCache,
        SensorCache sensorCache,
        WriteBuffer writeBuffer,
        LatestSnapshotCache latestSnapshots,
        RuleCache ruleCache,
        ILogger<SensorDataService> log,
        IncidentUpdateService? incidentUpdates = null,
        Cyrerix.Services.Detection.LatestDetectionCache? latestDetections = null,
        Cyrerix.Services.Clips.IClipStore? clips = null,
        SiteBucketCache? bucketCache = null,
        SiteCountCache? countCache = null,
        Cyrerix.Services.Arming.ArmingService? arming = null,
        BridgeConnectionManager? bridges = null,
        CameraAddressPolicy? cameraPolicy = null)
    {
        _arming = arming;
        _bridges = bridges;
        _cameraPolicy = cameraPolicy;
        _bucketCache = bucketCache;
        _countCache = countCache;
        _incidentUpdates = incidentUpdates;
        _latestDetections = latestDetections;
        _clips = clips;
        _dbFactory = dbFactory;
        _blobs = blobs;
        _tokenCache = tokenCache;
        _sensorCache = sensorCache;
        _writeBuffer = writeBuffer;
        _latestSnapshots = latestSnapshots;
        _ruleCache = ruleCache;
        _log = log;
    }

    public async Task RecordSignInAsync(string userId, string ipAddress, string userAgent)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The user agent is cut to its first 500 characters before storing; shorter strings are
        // kept whole.
        db.SignInRecords.Add(new SignInRecord
        {
            UserId = userId,
            IpAddress = ipAddress,
            UserAgent = userAgent[..Math.Min(500, userAgent.Length)],
            Timestamp = DateTime.UtcNow
        });
        // The new row is saved before trimming so that it counts among the ten kept. With eleven
        // stored rows, Skip(10) returns only the oldest one, which is then deleted.
        await db.SaveChangesAsync();

        // Keep only the 10 most recent records per user
        var old = await db.SignInRecords
            .Where(r => r.UserId == userId)
            .OrderByDescending(r => r.Timestamp)
            .Skip(10)
            .ToListAsync();
        // The second save runs only when there are rows to delete.
        if (old.Count > 0)
        {
            db.SignInRecords.RemoveRange(old);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// The tenant condition is part of the query, so a sensor whose site belongs to another tenant
    /// yields null, the same as a missing sensor.
    /// </summary>
    public async Task<Sensor?> GetSensorWithSiteAsync(int sensorId, int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Sensors
            .AsNoTracking()
            .Include(s => s.Site)
            .FirstOrDefaultAsync(s => s.Id == sensorId && s.Site.TenantId == tenantId);
    }

    /// <summary>
    /// The newest 10,000 readings in the last 24 hours are taken and then reversed, so the list
    /// comes back oldest first. If the window holds 12,000 rows, the 2,000 oldest are left out.
    /// </summary>
    public async Task<List<SensorReading>> GetSensorReadingsLast24hAsync(int sensorId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var cutoff = DateTime.UtcNow.AddHours(-24);
        var rows = await db.SensorReadings
            .AsNoTracking()
            .Where(r => r.SensorId == sensorId && r.Timestamp >= cutoff)
            .OrderByDescending(r => r.Timestamp)
            .Take(10000)
            .ToListAsync();
        rows.Reverse();
        return rows;
    }

    // Images stay blob-backed — no DB needed
    public Task<List<DateTime>> GetCameraTimestampsLast24hAsync(int sensorId) =>
        Task.Run(() => _blobs.GetTimestampsBySensorId(sensorId, DateTime.UtcNow.AddHours(-24)));

    
    /// <summary>
    /// The reading is returned with its sensor and that sensor's site loaded; the query filters on
    /// the id alone, so the site's TenantId is the place to read ownership from.
    /// </summary>
    public async Task<SensorReading?> GetReadingByIdAsync(int readingId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.SensorReadings
            .AsNoTracking()
            .Include(r => r.Sensor).ThenInclude(s => s.Site)
            .FirstOrDefaultAsync(r => r.Id == readingId);
    }

    /// <summary>
    /// Returns at most ten rows, newest first, which matches the ten that RecordSignInAsync keeps.
    /// </summary>
    public async Task<List<SignInRecord>> GetSignInHistoryAsync(string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.SignInRecords
            .AsNoTracking()
            .Where(r => r.UserId == userId)
            .OrderByDescending(r => r.Timestamp)
            .Take(10)
            .ToListAsync();
    }

    // --- Tenant time zone & members -------------------------------------

    /// <summary>
    /// The tenant's stored zone id, or null when the tenant runs on UTC.
    /// </summary>
    public async Task<string?> GetTenantTimeZoneIdAsync(int tenantId)
    {
        // Null comes back both when the tenant has no zone stored and when no tenant has this id.
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.Tenants
            .Where(t => t.Id == tenantId)
            .Select(t => t.TimeZoneId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Sets the tenant's display zone. <paramref name="zoneId"/> null/empty =
    /// back to UTC. The id is validated server-side and the tenant's live
    /// zone-cache entry is refreshed.
    /// </summary>
    public async Task UpdateTenantTimeZoneAsync(int tenantId, string? zoneId, TenantTimeZones zones)
    {
        // Blank input is turned into null, which means UTC. Otherwise surrounding spaces are
        // trimmed before the lookup.
        zoneId = string.IsNullOrWhiteSpace(zoneId) ? null : zoneId.Trim();
        // Validation runs before any database write, so an unknown id is never stored and the
        // cache is never touched.
        if (zoneId is not null && !TenantTimeZones.TryFind(zoneId, out _))
            throw new ArgumentException($"Unknown time zone '{zoneId}'.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        // ExecuteUpdateAsync issues one UPDATE without loading the tenant. If no row matches,
        // nothing changes and no error is raised.
        await db.Tenants.Where(t => t.Id == tenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(t => t.TimeZoneId, zoneId));

        // The zone cache is updated only after the database write has completed.
        zones.Set(tenantId, zoneId);
        _log.LogInformation("Tenant {TenantId} time zone set to {Zone}", tenantId, zoneId ?? "UTC");
    }

    public async Task<List<TenantMemberView>> GetTenantMembersAsync(int tenantId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Members are returned in join order. A member counts as verified when at least one
        // sign-in record exists for them.
        var members = await db.TenantUsers
            .AsNoTracking()
            .Include(tu => tu.User)
            .Where(tu => tu.TenantId == tenantId)
            .OrderBy(tu => tu.JoinedAt)
            .ToListAsync();

        // EF Core turns the set's Contains into an IN list, so the lookup of verified members is a
        // single query.
        var userIds = members.Select(m => m.UserId).ToHashSet();
        var verifiedIds = await db.SignInRecords
            .AsNoTracking()
            .Where(r => userIds.Contains(r.UserId))
            .Select(r => r.UserId)
            .Distinct()
            .ToListAsync();
        var verifiedSet = verifiedIds.ToHashSet();

        // A membership whose user could not be loaded appears with an empty email and a null name.
        return members.Select(m => new TenantMemberView(
            m.UserId,
            m.User?.Email ?? "",
            m.User?.Name,
            m.Role,
            m.JoinedAt,
            verifiedSet.Contains(m.UserId)
        )).ToList();
    }

    public async Task<TenantRole?> GetTenantRoleAsync(int tenantId, string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The cast to a nullable role makes a non-member yield null rather than the enum's default
        // value.
        return await db.TenantUsers
            .Where(x => x.TenantId == tenantId && x.UserId == userId)
            .Select(x => (TenantRole?)x.Role)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// A null role, meaning the user is not a member, returns false.
    /// </summary>
    public static bool CanManageMembers(TenantRole? role) =>
        role is TenantRole.Owner or TenantRole.Admin;

    /// <summary>Pure rule check for adding a member (testable without DB).</summary>
    internal static string? CheckCanAddMember(TenantRole? requester, TenantRole newRole)
    {
        // Permission is checked before the requested role. A viewer gets the permission message;
        // an admin asking for Owner gets the owner message; an admin adding a viewer gets null.
        if (!CanManageMembers(requester))
            return "Only owners and admins can add members.";
        if (newRole == TenantRole.Owner)
            return "A new member cannot be added as owner.";
        return null;
    }

    /// <summary>
    /// Pure rule check for removing a member. Note the asymmetry: admins may
    /// remove viewers but not other admins — only the owner may do that.
    /// </summary>
    internal static string? CheckCanRemoveMember(TenantRole? requester, TenantRole target)
    {
        if (!CanManageMembers(requester))
            return "Only owners and admins can remove members.";
        if (target == TenantRole.Owner)
            return "The owner cannot be removed.";
        // Example: an admin removing an admin gets this message, while the owner removing an admin
        // passes and gets null.
        if (target == TenantRole.Admin && requester != TenantRole.Owner)
            return "Only the owner can remove an admin.";
        return null;
    }

    public async Task<(bool ok, string? error)> AddTenantMemberAsync(
        int tenantId, string requestingUserId, string name, string email,
        string password, TenantRole role, UserManager<ApplicationUser> userManager)
    {
        // The permission check comes before the email lookup, so a refused requester gets the
        // permission message whether or not the email exists.
        var requesterRole = await GetTenantRoleAsync(tenantId, requestingUserId);
        if (CheckCanAddMember(requesterRole, role) is { } err1)
        {
            _log.LogWarning("User {UserId} denied adding a {Role} member to tenant {TenantId}: {Reason}",
                requestingUserId, role, tenantId, err1);
            return (false, err1);
        }

        // An existing account is never linked to the tenant; an existing email ends the call with
        // an error.
        var existing = await userManager.FindByEmailAsync(email);
        if (existing is not null)
            return (false, "An account with that email already exists.");

        // The new account is marked email-confirmed and opens in this tenant.
        var user = new Cyrerix.Models.ApplicationUser
        {
            UserName = email,
            Email = email,
            EmailConfirmed = true,
            Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            CurrentTenantId = tenantId
        };
        // On failure only the first Identity error description is returned, with a generic message
        // if the error list is empty.
        var result = await userManager.CreateAsync(user, password);
        if (!result.Succeeded)
            return (false, result.Errors.FirstOrDefault()?.Description ?? "Failed to create user.");

        // The membership row is written in a separate step after the user manager has already
        // saved the account.
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.TenantUsers.Add(new TenantUser
        {
            TenantId = tenantId,
            UserId = user.Id,
            Role = role,
            JoinedAt = DateTime.UtcNow
        });
        await db.SaveChangesAsync();
        return (true, null);
    }

    public async Task<(bool ok, string? error)> RemoveTenantMemberAsync(
        int tenantId, string userId, string requestingUserId,
        UserManager<ApplicationUser> userManager)
    {
        // Self-removal is refused before any database access.
        if (userId == requestingUserId)
            return (false, "You cannot remove yourself.");

        await using var db = await _dbFactory.CreateDbContextAsync();
        // The membership is loaded with tracking because it is removed through this context below.
        var tu = await db.TenantUsers
            .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.UserId == userId);
        if (tu is null)
            return (false, "Member not found.");

        // The rule is checked against the target's stored role, not a role supplied by the caller.
        var requesterRole = await GetTenantRoleAsync(tenantId, requestingUserId);
        if (CheckCanRemoveMember(requesterRole, tu.Role) is { } err)
        {
            _log.LogWarning("User {UserId} denied removing member {TargetId} from tenant {TenantId}: {Reason}",
                requestingUserId, userId, tenantId, err);
            return (false, err);
        }

        // The removal is saved before the remaining-tenant lookup, so that lookup cannot return
        // the tenant being left.
        db.TenantUsers.Remove(tu);
        await db.SaveChangesAsync();

        // Revoke the member's machine-client (API) keys in this tenant. Bridge
        // credentials are untouched — they belong to the tenant, not the person.
        var revokedAt = DateTime.UtcNow;
        // Only keys that are still active and were created by this member are changed, so keys
        // already revoked keep their earlier revocation data. The bulk update returns the number
        // of affected rows.
        var revoked = await db.TenantApiKeys
            .Where(k => k.TenantId == tenantId && k.CreatedByUserId == userId && k.RevokedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(k => k.RevokedAt, revokedAt)
                .SetProperty(k => k.RevokedByUserId, requestingUserId));
        if (revoked > 0)
            _log.LogInformation("{Count} API key(s) of removed member {UserId} revoked in tenant {TenantId} by {ByUserId}",
                revoked, userId, tenantId, requestingUserId);

        // Any one remaining membership is taken; no ordering is applied, so which tenant it picks
        // is not fixed when there are several.
        var otherTenantId = await db.TenantUsers
            .Where(x => x.UserId == userId)
            .Select(x => (int?)x.TenantId)
            .FirstOrDefaultAsync();

        var appUser = await userManager.FindByIdAsync(userId);
        if (appUser is not null)
        {
            // A user who belongs to no other tenant has the whole account deleted.
            if (otherTenantId is null)
            {
                await userManager.DeleteAsync(appUser);
            }
            else
            {
                // The current tenant moves only if it pointed at the tenant being left.
                if (appUser.CurrentTenantId == tenantId)
                    appUser.CurrentTenantId = otherTenantId.Value;
                await userManager.UpdateAsync(appUser);
                // Changing the security stamp makes ASP.NET Core Identity reject the user's
                // existing sign-in cookies the next time they are validated.
                await userManager.UpdateSecurityStampAsync(appUser);
            }
        }

        return (true, null);
    }

    public async Task<EventStats> GetSiteEventStatsAsync(int siteId)
    {
        // All window boundaries are in UTC, and weeks start on Monday. On a Wednesday (dow 3) the
        // week starts two days back; on a Sunday (dow 0) it starts six days back.
        var now = DateTime.UtcNow;
        var hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        // UtcNow.Date keeps the Utc kind, so ToUniversalTime leaves the value unchanged.
        var dayStart = now.Date.ToUniversalTime();
        int dow = (int)now.DayOfWeek;
        var weekStart = dayStart.AddDays(-((dow == 0 ? 6 : dow - 1)));
        var prevHourStart = hourStart.AddHours(-1);
        var yesterdayStart = dayStart.AddDays(-1);
        var lastWeekStart = weekStart.AddDays(-7);

        // The six blob counts run together on a thread-pool thread. The first three are open-ended
        // from their start; the last three are bounded by the start of the following period.
        var imgs = await Task.Run(() => (
            _blobs.CountBySiteId(siteId, hourStart),
            _blobs.CountBySiteId(siteId, dayStart),
            _blobs.CountBySiteId(siteId, weekStart),
            _blobs.CountBySiteId(siteId, prevHourStart, hourStart),
            _blobs.CountBySiteId(siteId, yesterdayStart, dayStart),
            _blobs.CountBySiteId(siteId, lastWeekStart, weekStart)
        ));

        // The 7-day hourly count is served from the count cache's per-site
        // slot when one is available.
        List<SlotRow> hours = _countCache is not null
            ? await _countCache.GetAsync(siteId, _ => QuerySiteHourlyCountsAsync(siteId, lastWeekStart))
            : await QuerySiteHourlyCountsAsync(siteId, lastWeekStart);

        // Each figure is the sum of the hourly rows in its window plus the matching image count.
        // "total" covers only the current hour, from hourStart onwards.
        int total    = CountBucket(hours, hourStart,      null)          + imgs.Item1;
        int today    = CountBucket(hours, dayStart,       null)          + imgs.Item2;
        int last7    = CountBucket(hours, weekStart,      null)          + imgs.Item3;
        int prevHour = CountBucket(hours, prevHourStart,  hourStart)     + imgs.Item4;
        int yest     = CountBucket(hours, yesterdayStart, dayStart)       + imgs.Item5;
        int prevWeek = CountBucket(hours, lastWeekStart,  weekStart)     + imgs.Item6;

        return new EventStats(total, today, last7, prevHour, yest, prevWeek);
    }

    // Adds up the counts of the hourly rows on or after from and, if given, before until.
    private static int CountBucket(List<SlotRow> hours, DateTime from, DateTime? until) =>
        hours.Where(h => h.Last >= from && (until is null || h.Last < until)).Sum(h => h.Count);
}
