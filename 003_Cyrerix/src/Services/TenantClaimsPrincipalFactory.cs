using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Adds the current-tenant claim. It deliberately carries NO role: roles are
/// per-tenant and are looked up separately.
/// </summary>
public class TenantClaimsPrincipalFactory : UserClaimsPrincipalFactory<ApplicationUser>
{
    public TenantClaimsPrincipalFactory(UserManager<ApplicationUser> userManager,
        IOptions<IdentityOptions> optionsAccessor)
        : base(userManager, optionsAccessor)
    {
    }

    /// <summary>
    /// The claim is a snapshot of CurrentTenantId at sign-in; switching tenants needs the principal
    /// to be regenerated, for example by refreshing the sign-in.
    /// </summary>
    protected override async Task<ClaimsIdentity> GenerateClaimsAsync(ApplicationUser user)
    {
        var identity = await base.GenerateClaimsAsync(user);
        // Readers parse this with int.TryParse and treat a failure as no tenant, so the value must
        // stay the plain integer string.
        identity.AddClaim(new Claim("tenant_id", user.CurrentTenantId.ToString()));
        return identity;
    }
}
