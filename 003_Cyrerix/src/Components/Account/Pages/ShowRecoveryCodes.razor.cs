/*
 * Shows two-factor recovery codes to the signed-in user. Codes held in RecoveryCodeTempStore for
 * the user's id are shown first. Only when none are waiting can a Regenerate query flag on a
 * two-factor account produce a fresh set of 8 through UserManager, and otherwise the list stays
 * empty.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Cyrerix.Models;

namespace Cyrerix.Components.Account.Pages;

[Authorize]
public partial class ShowRecoveryCodes
{
    private List<string> _codes = [];

    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [SupplyParameterFromQuery]
    private bool Regenerate { get; set; }

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private IdentityUserAccessor UserAccessor { get; set; } = default!;

    [Inject]
    private Cyrerix.Services.RecoveryCodeTempStore RecoveryCodeTempStore { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Resolves the account behind the request, and its Id keys the temp store lookup below.
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);

        // Check for codes stored for one-time display
        var codes = RecoveryCodeTempStore.Consume(user.Id);
        if (codes is not null)
        {
            // Stored codes take priority and return early, so a Regenerate flag on the same load
            // does not replace them.
            _codes = codes;
            return;
        }

        // Regenerate requested
        if (Regenerate && user.TwoFactorEnabled)
        {
            var newCodes = await UserManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 8);
            // A null result gives an empty list rather than a null field.
            _codes = newCodes?.ToList() ?? [];
        }
    }
}
