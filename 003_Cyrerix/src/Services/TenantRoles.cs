using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>Role checks shared by the tenant and system authorization.</summary>
public static class TenantRoles
{
    /// <summary>True for Owners and Admins; no role means no right to edit.</summary>
    public static bool CanEditConfiguration(TenantRole? role)
        => role is TenantRole.Owner or TenantRole.Admin;
}
