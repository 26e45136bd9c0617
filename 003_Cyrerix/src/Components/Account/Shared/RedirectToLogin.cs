using Microsoft.AspNetCore.Components;

namespace Cyrerix.Components.Account.Shared;

/// <summary>
/// Sends a signed-out visitor to the sign-in page, with the page they asked for as the ReturnUrl.
/// </summary>
public class RedirectToLogin : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    protected override void OnInitialized()
    {
        // A full load, so the sign-in page runs statically with its HttpContext.
        NavigationManager.NavigateTo($"Account/Login?ReturnUrl={Uri.EscapeDataString(NavigationManager.Uri)}", forceLoad: true);
    }
}
