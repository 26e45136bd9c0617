using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Scoped, per-circuit role lookup. The role of the current user in the current
/// tenant is read from the DB on each call.
/// </summary>
public sealed class TenantAccess
{
    private readonly AuthenticationStateProvider _authState;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<TenantAccess> _log;

    public TenantAccess(AuthenticationStateProvider authState,
        IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<TenantAccess> log)
    {
        _authState = authState;
        _dbFactory = dbFactory;
        _log = log;
    }

    public async Task<TenantRole?> GetRoleAsync()
    {
        var auth = await _authState.GetAuthenticationStateAsync();
        // The user is resolved from the current auth state on every call, so a tenant switch or
        // sign-out is seen on the next check without reloading anything.
        return await LookupRoleAsync(_dbFactory, auth.User);
    }

    public async Task<bool> CanEditAsync() =>
        TenantRoles.CanEditConfiguration(await GetRoleAsync());

    /// <summary>
    /// Server-side guard for write actions. Returns false — and logs — when the caller
    /// lacks edit rights; callers must then skip the mutation.
    /// </summary>
    public async Task<bool> RequireEditAsync(string action)
    {
        // Same lookup as GetRoleAsync, repeated here so the principal is available for the denial
        // log.
        var auth = await _authState.GetAuthenticationStateAsync();
        var role = await LookupRoleAsync(_dbFactory, auth.User);
        if (TenantRoles.CanEditConfiguration(role)) return true;

        _log.LogWarning("Denied '{Action}' for user {UserId} in tenant {TenantId} (role {Role})",
            action,
            auth.User.FindFirstValue(ClaimTypes.NameIdentifier),
            auth.User.FindFirstValue("tenant_id"),
            role?.ToString() ?? "none");
        return false;
    }

    internal static async Task<TenantRole?> LookupRoleAsync(
        IDbContextFactory<ApplicationDbContext> dbFactory, ClaimsPrincipal user)
    {
        // Anonymous users, a missing user id or a non-numeric tenant claim all yield null, which
        // CanEditConfiguration receives as "no role".
        if (user.Identity?.IsAuthenticated != true) return null;
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        var tenantClaim = user.FindFirstValue("tenant_id");
        if (string.IsNullOrEmpty(userId) || !int.TryParse(tenantClaim, out var tenantId))
            return null;

        // A fresh context per call from the factory keeps concurrent calls on one Blazor circuit
        // from sharing a DbContext.
        await using var db = await dbFactory.CreateDbContextAsync();
        // No membership row for this tenant gives null, so a stale tenant claim grants nothing.
        return await db.TenantUsers
            .Where(x => x.TenantId == tenantId && x.UserId == userId)
            .Select(x => (TenantRole?)x.Role)
            .FirstOrDefaultAsync();
    }
}
