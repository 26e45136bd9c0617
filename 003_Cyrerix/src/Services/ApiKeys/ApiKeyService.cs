using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// API key lifecycle — generate, store hashed, list, validate, revoke. There is deliberately
/// no hard-delete: revoked keys are kept so their history stays resolvable.
/// </summary>
public sealed class ApiKeyService {
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly TenantLocks _locks;
    private readonly TimeProvider _time;
    private readonly ILogger<ApiKeyService> _log;

    public const int MaxNameLength = 100;
    public const int MaxLifetimeDays = 3650;

    private readonly ApiKeyOptions _opts;

    public ApiKeyService(
        IDbContextFactory<ApplicationDbContext> dbFactory,
        TenantLocks locks,
        IOptions<ApiKeyOptions> options,
        TimeProvider time,
        ILogger<ApiKeyService> log) {
        _dbFactory = dbFactory;
        _locks = locks;
        _time = time;
        _log = log;
        _opts = options.Value;
    }

    /// <summary>
    /// Generate and store a key. The returned <see cref="CreatedApiKey"/> is the only
    /// place <c>PlaintextKey</c> exists; the caller displays it once and discards it.
    /// </summary>
    /// <exception cref="ArgumentException">Name or scopes invalid.</exception>
    /// <exception cref="InvalidOperationException">The tenant is at its active-key limit.</exception>
    /// <exception cref="UnauthorizedAccessException">The actor may not manage keys.</exception>
    public async Task<CreatedApiKey> CreateAsync(
        int tenantId,
        string actingUserId,
        string name,
        IEnumerable<string> scopes,
        int? lifetimeDays,
        CancellationToken ct = default) {
        // Authorisation runs before any input validation, so a caller who may not manage keys
        // learns nothing about which of their inputs were valid.
        await RequireManagerAsync(tenantId, actingUserId, "create an API key", ct);

        // A null name is treated as empty, so it fails the length check below instead of throwing
        // NullReferenceException.
        var cleanName = (name ?? "").Trim();
        if (cleanName.Length is 0 or > MaxNameLength)
            throw new ArgumentException($"The name must be 1–{MaxNameLength} characters.", nameof(name));
        if (cleanName.Any(char.IsControl))
            throw new ArgumentException("The name contains invalid characters.", nameof(name));

        var scopeCsv = ApiScopes.Normalize(scopes);
        // The pattern is skipped for null, so no lifetime is accepted, while 0, negative values
        // and anything over 3650 are rejected.
        if (lifetimeDays is < 1 or > MaxLifetimeDays)
            throw new ArgumentException($"The lifetime must be 1–{MaxLifetimeDays} days, or none.", nameof(lifetimeDays));

        var now = _time.GetUtcNow().UtcDateTime;
        // A null lifetime means no expiry. For example, a lifetime of 30 days created at 2:00 UTC
        // expires at 2:00 UTC thirty days later.
        DateTime? expiresAt = lifetimeDays is { } days ? now.AddDays(days) : null;

        // The count check and the insert must both run under the tenant lock. Otherwise two
        // concurrent creates could each see one free slot and both insert, going past
        // MaxActivePerTenant.
        using var _lock = await _locks.AcquireAsync(tenantId, ct);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Active means not revoked and not yet expired, using the same now that stamps CreatedAt.
        // Keys that are only suspended still count toward the limit.
        var active = await db.TenantApiKeys.CountAsync(
            k => k.TenantId == tenantId && k.RevokedAt == null && (k.ExpiresAt == null || k.ExpiresAt > now), ct);
        // At or above the limit is refused, so a tenant can hold at most MaxActivePerTenant active
        // keys. If that option is 0, every create fails.
        if (active >= _opts.MaxActivePerTenant)
            throw new InvalidOperationException($"This organisation already has {active} active API keys (limit {_opts.MaxActivePerTenant}). Revoke one first.");

        // Resample on a key_id collision rather than retry the whole request.
        const int maxAttempts = 3;
        // No exit condition in the loop header: the loop returns on success or throws once attempt
        // reaches maxAttempts, so there are at most three inserts.
        for (var attempt = 1; ; attempt++) {
            var (keyId, secret) = ApiKeyFormat.Generate();
            var entity = new TenantApiKey {
                TenantId = tenantId,
                Name = cleanName,
                KeyId = keyId,
                SecretHash = ApiKeyFormat.Hash(secret),
                Scopes = scopeCsv,
                CreatedByUserId = actingUserId,
                CreatedAt = now,
                ExpiresAt = expiresAt,
            };
            db.TenantApiKeys.Add(entity);
            try {
                await db.SaveChangesAsync(ct);
                _log.LogInformation(
                    "API key {KeyId} '{Name}' created by {UserId} in tenant {TenantId}, scopes '{Scopes}', expires {ExpiresAt}",
                    ApiKeyFormat.Display(keyId), cleanName, actingUserId, tenantId, scopeCsv, expiresAt?.ToString("O") ?? "never");
                return new CreatedApiKey(entity.Id, keyId, secret, ApiScopes.Parse(scopeCsv), expiresAt);
            } catch (DbUpdateException ex) when (attempt < maxAttempts) {
                // Only plausible cause at this volume is the key_id UNIQUE index.
                _log.LogWarning(ex, "API key id collision on create (attempt {Attempt}); retrying", attempt);
                // Detach the failed entity so the next SaveChangesAsync does not try to insert it
                // again next to the resampled one. On the third failure the exception propagates
                // and nothing is saved.
                db.Entry(entity).State = EntityState.Detached;
            }
        }
    }

    /// <summary>
    /// Keys for an organisation, newest first, each resolved to a display status and the
    /// <em>current</em> name of the user the key is recorded against.
    /// </summary>
    public async Task<List<ApiKeyView>> ListAsync(int tenantId, string actingUserId, CancellationToken ct = default) {
        await RequireManagerAsync(tenantId, actingUserId, "list API keys", ct);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var rows = await db.TenantApiKeys
            .Where(k => k.TenantId == tenantId)
            .OrderByDescending(k => k.CreatedAt)
            .Select(k => new {
                Key = k,
                // Subqueries rather than an inner join: the creator may no longer be a member,
                // or may have been deleted, and an inner join would silently drop their keys
                // from this list.
                CreatorName = db.Users
                    .Where(u => u.Id == k.CreatedByUserId)
                    .Select(u => u.Name ?? u.Email)
                    .FirstOrDefault(),
                CreatorRole = db.TenantUsers
                    .Where(t => t.TenantId == k.TenantId && t.UserId == k.CreatedByUserId)
                    .Select(t => (TenantRole?)t.Role)
                    .FirstOrDefault(),
                CreatorExists = db.Users.Any(u => u.Id == k.CreatedByUserId),
            })
            .ToListAsync(ct);

        var now = _time.GetUtcNow().UtcDateTime;

        // Database timestamps are re-stamped as UTC before they are shown or used by StatusOf.
        return rows.Select(r => new ApiKeyView(
            r.Key.Id,
            r.Key.Name,
            r.Key.KeyId,
            ApiScopes.Parse(r.Key.Scopes),
            r.CreatorName ?? "(deleted user)",
            AsUtc(r.Key.CreatedAt),
            AsUtc(r.Key.ExpiresAt),
            AsUtc(r.Key.LastUsedAt),
            AsUtc(r.Key.RevokedAt),
            StatusOf(AsUtc(r.Key.RevokedAt), AsUtc(r.Key.ExpiresAt),
                r.CreatorExists && TenantRoles.CanEditConfiguration(r.CreatorRole), now)))
            .ToList();
    }

    /// <summary>
    /// Revoke a key. Idempotent — revoking twice is not an error. The row is kept, so the
    /// history of what the key did stays resolvable.
    /// </summary>
    public async Task RevokeAsync(int tenantId, int id, string actingUserId, CancellationToken ct = default) {
        await RequireManagerAsync(tenantId, actingUserId, "revoke an API key", ct);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // A key belonging to another tenant gives the same error as a missing one, so ids from
        // other tenants cannot be probed.
        var key = await db.TenantApiKeys.FirstOrDefaultAsync(k => k.Id == id && k.TenantId == tenantId, ct)
            ?? throw new UnauthorizedAccessException("API key not found."); // tenant filter doubles as the ownership check

        // Returning early keeps the first RevokedAt and RevokedByUserId instead of overwriting
        // them.
        if (key.RevokedAt is not null) return;

        key.RevokedAt = _time.GetUtcNow().UtcDateTime;
        key.RevokedByUserId = actingUserId;
        await db.SaveChangesAsync(ct);

        _log.LogInformation("API key {KeyId} '{Name}' revoked by {UserId} in tenant {TenantId}",
            ApiKeyFormat.Display(key.KeyId), key.Name, actingUserId, tenantId);
    }

    /// <summary>
    /// Validate a presented key for the API. Checked in order, and the order is a decision:
    /// format first (cheap, no I/O), then lookup, then the hash, then standing. The hash comes
    /// before revocation/expiry/tenant status so a wrong secret is always
    /// <see cref="ApiKeyFailure.BadSecret"/> and can never be used to distinguish "real key,
    /// revoked" from "no such key" — that would be an enumeration oracle.
    /// </summary>
    /// <returns>A context-free failure; the caller decides what to tell the client.</returns>
    public async Task<ApiKeyValidation> ValidateAsync(string? presented, CancellationToken ct = default) {
        if (!ApiKeyFormat.TryParse(presented, out var kid))
            return ApiKeyValidation.Fail(ApiKeyFailure.Malformed, null);

        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Join the tenant and the creator in so validation is one round-trip. These are the
        // two things that can make a valid-looking key unusable at request time.
        var row = await db.TenantApiKeys
            .Where(k => k.KeyId == kid)
            .Select(k => new {
                k.Id,
                k.TenantId,
                k.Name,
                k.SecretHash,
                k.Scopes,
                k.CreatedByUserId,
                k.ExpiresAt,
                k.RevokedAt,
                TenantActive = db.Tenants.Where(t => t.Id == k.TenantId).Select(t => t.IsActive).FirstOrDefault(),
                CreatorRole = db.TenantUsers
                    .Where(t => t.TenantId == k.TenantId && t.UserId == k.CreatedByUserId)
                    .Select(t => (TenantRole?)t.Role)
                    .FirstOrDefault(),
                CreatorExists = db.Users.Any(u => u.Id == k.CreatedByUserId),
            })
            .FirstOrDefaultAsync(ct);

        if (row is null)
            return ApiKeyValidation.Fail(ApiKeyFailure.Unknown, kid);

        // presented is non-null here because TryParse succeeded. Verify works from the full
        // presented string, not just the key id.
        if (!ApiKeyFormat.Verify(presented!, row.SecretHash))
            return ApiKeyValidation.Fail(ApiKeyFailure.BadSecret, kid);

        if (row.RevokedAt is not null)
            return ApiKeyValidation.Fail(ApiKeyFailure.Revoked, kid);
        // Compared against the current clock on every call, so a key stops working at its expiry
        // instant with no job needed to flip it; an expiry equal to now already fails.
        if (AsUtc(row.ExpiresAt) is { } exp && exp <= _time.GetUtcNow().UtcDateTime)
            return ApiKeyValidation.Fail(ApiKeyFailure.Expired, kid);
        // The subquery returns false when the tenant row is missing, so a key pointing at a
        // missing tenant is rejected as inactive.
        if (!row.TenantActive)
            return ApiKeyValidation.Fail(ApiKeyFailure.TenantInactive, kid);
        // A creator row that is missing, or whose membership was removed or demoted, suspends the
        // key without touching its row; it works again once the creator regains a
        // configuration-editing role.
        if (!row.CreatorExists || !TenantRoles.CanEditConfiguration(row.CreatorRole))
            return ApiKeyValidation.Fail(ApiKeyFailure.CreatorNotAuthorized, kid);

        return new ApiKeyValidation(true, null, kid, row.TenantId, row.Id, row.Name,
            row.CreatedByUserId, ApiScopes.Parse(row.Scopes));
    }

    /// <summary>
    /// A key's standing, derived rather than stored. Revoked wins over expired, and an
    /// unauthorised creator is <see cref="ApiKeyStatus.Suspended"/> — deliberately not
    /// <see cref="ApiKeyStatus.Revoked"/>, because suspension clears once the creator is
    /// authorised again, where the key's own revocation is permanent.
    /// </summary>
    internal static ApiKeyStatus StatusOf(DateTime? revokedAt, DateTime? expiresAt, bool creatorAuthorized, DateTime nowUtc) {
        if (revokedAt is not null) return ApiKeyStatus.Revoked;
        // Expiry equal to now counts as expired, matching ValidateAsync.
        if (expiresAt is not null && expiresAt <= nowUtc) return ApiKeyStatus.Expired;
        return creatorAuthorized ? ApiKeyStatus.Active : ApiKeyStatus.Suspended;
    }

    private async Task RequireManagerAsync(int tenantId, string actingUserId, string action, CancellationToken ct) {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        // This opens its own context, separate from the caller's, so the permission check sits
        // outside the tenant lock taken in CreateAsync.
        var role = await db.TenantUsers
            .Where(t => t.TenantId == tenantId && t.UserId == actingUserId)
            .Select(t => (TenantRole?)t.Role)
            .FirstOrDefaultAsync(ct);

        // No membership gives a null role, which is passed as null and, like every other role,
        // goes through CanEditConfiguration.
        if (!TenantRoles.CanEditConfiguration(role)) {
            _log.LogWarning("User {UserId} denied: {Action} in tenant {TenantId} (role {Role})",
                actingUserId, action, tenantId, role?.ToString() ?? "none");
            throw new UnauthorizedAccessException("Only owners and admins can manage API keys.");
        }
    }

    /// <summary>
    /// SQLite keeps no <see cref="DateTimeKind"/>, so stored UTC values come back as
    /// Unspecified. Re-stamping them lets downstream code that compares or serialises them
    /// keep treating them as UTC.
    /// </summary>
    internal static DateTime AsUtc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    internal static DateTime? AsUtc(DateTime? d) => d.HasValue ? DateTime.SpecifyKind(d.Value, DateTimeKind.Utc) : null;
}
