using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Cyrerix.Models;

namespace Cyrerix.Components.Account;

/// <summary>
/// Loads the signed-in user of a statically rendered account page; when the user cannot be loaded
/// the page is left for /Account/InvalidUser.
/// </summary>
internal sealed class IdentityUserAccessor(UserManager<ApplicationUser> userManager, IdentityRedirectManager redirectManager)
{
    public async Task<ApplicationUser> GetRequiredUserAsync(HttpContext context)
    {
        var user = await userManager.GetUserAsync(context.User);

        if (user is null)
        {
            redirectManager.RedirectTo("Account/InvalidUser");
        }

        return user;
    }
}
