/*
 * Lets a signed-in user reset their authenticator app. The page shows a warning and a form with
 * only a submit button. Posting the form runs OnReset, which turns off two-factor sign-in and
 * generates a new authenticator key for the user. It then redirects to the enable-authenticator
 * page.
 */
using Cyrerix.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;

namespace Cyrerix.Components.Account.Pages;

[Authorize]
[Layout(typeof(AuthLayout))]
[Route("/Account/ResetAuthenticator")]
public class ResetAuthenticator : ComponentBase
{
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private IdentityUserAccessor UserAccessor { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Reset Authenticator — Cyrerix")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Reset authenticator app</h1>");
        builder.AddMarkupContent(4,
            "<div class=\"auth-callout auth-callout-danger\">" +
            "<h2 class=\"auth-callout-title\"><i class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></i> This will invalidate your current authenticator</h2>" +
            "<p>Resetting your authenticator key will disable 2FA and invalidate all existing recovery codes. " +
            "You will need to re-configure your authenticator app after resetting.</p></div>");

        builder.OpenComponent<EditForm>(5);
        // The form has no inputs, so the component itself serves as the model that EditForm
        // requires; validation always passes.
        builder.AddAttribute(6, "Model", this);
        builder.AddAttribute(7, "method", "post");
        builder.AddAttribute(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnReset));
        builder.AddAttribute(9, "FormName", "reset-authenticator");
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            form.AddMarkupContent(11,
                "<button type=\"submit\" class=\"btn-danger auth-submit\"><i class=\"bi bi-arrow-counterclockwise\" aria-hidden=\"true\"></i> Reset my authenticator</button>")));
        builder.CloseComponent();

        builder.AddMarkupContent(12, "<p class=\"auth-foot\"><a href=\"/account\" class=\"auth-link\">Cancel</a></p>");
    }

    public async Task OnReset()
    {
        // The user is resolved from the current request's HttpContext, which is supplied as a
        // cascading parameter during static rendering.
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);
        // Two-factor sign-in is switched off first, then the key is replaced, so the account's 2FA
        // stays off until it is set up again with the new key.
        await UserManager.SetTwoFactorEnabledAsync(user, false);
        await UserManager.ResetAuthenticatorKeyAsync(user);

        // The enable page is where the new key is registered in an authenticator app.
        RedirectManager.RedirectTo("Account/EnableAuthenticator");
    }
}
