/*
 * Grants the tenant-editor requirement only when the user's tenant role, looked up through
 * TenantAccess, is Owner or Admin according to TenantRoles.CanEditConfiguration.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using System.Security.Claims;

namespace Cyrerix.Services;

/// <summary>
/// Configuration rights of a tenant: only its Owners and Admins may edit its configuration.
/// </summary>
public sealed class TenantEditorRequirement : IAuthorizationRequirement;

public sealed class TenantEditorHandler : AuthorizationHandler<TenantEditorRequirement>
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;

    public TenantEditorHandler(IDbContextFactory<ApplicationDbContext> dbFactory) => _dbFactory = dbFactory;

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, TenantEditorRequirement requirement)
    {
        var role = await TenantAccess.LookupRoleAsync(_dbFactory, context.User);
        // For any other role the handler neither succeeds nor calls Fail, so another handler for
        // the same requirement can still grant it.
        if (TenantRoles.CanEditConfiguration(role))
        {
            context.Succeed(requirement);
        }
    }
}
