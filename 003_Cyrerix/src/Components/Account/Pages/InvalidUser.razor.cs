/*
 * Renders a fixed error page at /Account/InvalidUser with a title and an alert saying the user's
 * information couldn't be loaded, advising them to sign out and back in. It has no state,
 * parameters or injected services, so every request gets the same markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Account.Pages;

[Route("/Account/InvalidUser")]
public class InvalidUser : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Invalid user — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3,
            """
            <div class="panel" style="max-width:520px; margin:2rem auto;"><h1 class="panel-title mb-2" style="color:var(--danger);">Invalid user</h1>
                <p class="text-muted mb-0" style="font-size:var(--fs-base);" role="alert">Unable to load user information. Sign out and sign in again; if the problem persists, contact an administrator.</p></div>
            """);
    }
}
