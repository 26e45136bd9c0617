/*
 * Page that turns off two-factor sign-in for the signed-in user, rendered statically. A GET runs
 * OnInitializedAsync, which sends a user whose 2FA is already off back to the account page. The
 * posted form, named disable-2fa, then runs OnDisable, which clears the flag, logs it and
 * redirects. Each redirect goes through IdentityRedirectManager and ends the request, so no code
 * after it runs.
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

/// <summary>
/// Switches two-factor sign-in off. The authenticator key is kept, so the same app works again if
/// 2FA is switched back on.
/// </summary>
[Authorize]
[Layout(typeof(AuthLayout))]
[Route("/Account/Disable2fa")]
public class Disable2fa : ComponentBase
{
    /// <summary>
    /// Supplied only during static rendering; both handlers read the user and the request method
    /// from it.
    /// </summary>
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private IdentityUserAccessor UserAccessor { get; set; } = default!;

    [Inject]
    private ILogger<Disable2fa> Logger { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Disable 2FA — Cyrerix")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Disable two-factor authentication</h1>");
        builder.AddMarkupContent(4,
            "<div class=\"auth-callout auth-callout-danger\">" +
            "<h2 class=\"auth-callout-title\"><i class=\"bi bi-exclamation-triangle-fill\" aria-hidden=\"true\"></i> Your account will be less protected</h2>" +
            "<p>After this, signing in needs only your password. Your authenticator key is not changed; " +
            "to use a new key, reset the authenticator app instead.</p></div>");

        builder.OpenComponent<EditForm>(5);
        // The page itself is the form model because the form has no input fields.
        builder.AddAttribute(6, "Model", this);
        builder.AddAttribute(7, "method", "post");
        // Blazor routes a static form post to the form whose FormName matches the posted one, so
        // this name and the handler belong together.
        builder.AddAttribute(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDisable));
        builder.AddAttribute(9, "FormName", "disable-2fa");
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
            form.AddMarkupContent(11,
                "<button type=\"submit\" class=\"btn-danger auth-submit\"><i class=\"bi bi-shield-x\" aria-hidden=\"true\"></i> Disable 2FA</button>")));
        builder.CloseComponent();

        builder.AddMarkupContent(12, "<p class=\"auth-foot\"><a href=\"/account\" class=\"auth-link\">Cancel</a></p>");
    }

    protected override async Task OnInitializedAsync()
    {
        // With 2FA already off there is nothing to do here; the account page shows the way to
        // enable it.
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);
        // Only a GET is checked: the POST runs this same initialisation before OnDisable, and must
        // reach the handler.
        if (HttpMethods.IsGet(HttpContext.Request.Method) && !await UserManager.GetTwoFactorEnabledAsync(user))
        {
            RedirectManager.RedirectTo("account");
        }
    }

    public async Task OnDisable()
    {
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);
        // Only the enabled flag is written; nothing here resets the key or the recovery codes.
        await UserManager.SetTwoFactorEnabledAsync(user, false);
        Logger.LogInformation("User {UserId} disabled 2FA.", user.Id);
        // RedirectTo throws to end the request, so this is the handler's last step.
        RedirectManager.RedirectTo("account");
    }
}
