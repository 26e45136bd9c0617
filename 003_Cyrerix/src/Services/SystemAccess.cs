using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace Cyrerix.Services;

/// <summary>
/// Rights to system-level settings (mail, e.g.): the system is "owned" by its admin tenant, whose Owners and
/// Admins may edit them. If the admin tenant is missing, nobody has the right to edit.
/// </summary>
public sealed class SystemAccess
{
    private readonly AuthenticationStateProvider _authState;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly IConfiguration _config;
    private readonly ILogger<SystemAccess> _log;

    public SystemAccess(AuthenticationStateProvider authState, IDbContextFactory<ApplicationDbContext> dbFactory,
        IConfiguration config, ILogger<SystemAccess> log)
    {
        _authState = authState;
        _dbFactory = dbFactory;
        _config = config;
        _log = log;
    }

    /// <summary>The admin tenant id (configurable as System:AdminTenantId; falls back to 1).</summary>
    public int AdminTenantId => _config.GetValue("System:AdminTenantId", 1);

    /// <summary>True when the currently logged-in user is an owner/admin of the admin tenant.</summary>
    public async Task<bool> IsSystemAdminAsync()
    {
        var user = (await _authState.GetAuthenticationStateAsync()).User;
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        // A user without a name-identifier claim is refused without touching the database.
        if (string.IsNullOrEmpty(userId)) return false;

        await using var db = await _dbFactory.CreateDbContextAsync();

        // The cast to a nullable role makes "no membership" come back as null, which
        // CanEditConfiguration refuses.
        var role = await db.TenantUsers
            .Where(t => t.TenantId == AdminTenantId && t.UserId == userId)
            .Select(t => (TenantRole?)t.Role)
            .FirstOrDefaultAsync();

        return TenantRoles.CanEditConfiguration(role);
    }

    /// <summary>
    /// Same check as IsSystemAdminAsync, but a refusal is logged with the action and the user id.
    /// </summary>
    public async Task<bool> RequireSystemAdminAsync(string action)
    {
        if (await IsSystemAdminAsync()) return true;

        var user = (await _authState.GetAuthenticationStateAsync()).User;
        _log.LogWarning("Denied '{Action}' for user {UserId}: not an owner/admin of the system tenant {TenantId}",
            action, user.FindFirstValue(ClaimTypes.NameIdentifier), AdminTenantId);
        return false;
    }

    /// <summary>All email addresses of the owners and admins of the admin tenant, the recipients for
    /// system-wide notifications.</summary>
    public static async Task<List<string>> AdminEmailsAsync(IDbContextFactory<ApplicationDbContext> dbFactory, int adminTenantId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // Owner and Admin are matched here directly, not through TenantRoles.CanEditConfiguration,
        // so a change there must be repeated here.
        return await db.TenantUsers
            .Where(t => t.TenantId == adminTenantId && (t.Role == TenantRole.Owner || t.Role == TenantRole.Admin))
            .Join(db.Users, t => t.UserId, u => u.Id, (t, u) => u.Email)
            .Where(e => e != null && e != "")
            .Select(e => e!)
            .Distinct()
            .ToListAsync(ct);
    }
}
