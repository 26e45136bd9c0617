/*
 * Wraps page content in AuthorizeView. Authenticated users get a full-height flex layout: the Nav
 * fragment, then a column with TopBar above a scrolling main region holding ChildContent, plus a
 * ToastStack rendered interactively on the server. Other users get only ChildContent on a plain
 * full-height background. Initialization awaits Clock.EnsureAsync once per component instance.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Layout;

public class AppShell : ComponentBase
{
    [Inject] private Cyrerix.Services.TenantClock Clock { get; set; } = default!;

    [Parameter] public RenderFragment? Nav { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The render pass does not wait for this call. Blazor can render before an incomplete
    /// initialization task finishes.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Clock.EnsureAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthorizeView>(0);
        // The outer lambda receives the AuthenticationState, unused here, and returns the fragment
        // that writes into the shell builder.
        builder.AddComponentParameter(1, nameof(AuthorizeView.Authorized), (RenderFragment<AuthenticationState>)(context => shell =>
        {
            shell.OpenElement(2, "div");
            shell.AddAttribute(3, "class", "d-flex");
            // overflow:hidden on the outer row and inner column leaves the main element as the
            // only scrolling region. min-width:0 lets the column shrink beside the sidebar instead
            // of overflowing.
            shell.AddAttribute(4, "style", "height:100dvh; background:var(--bg); overflow:hidden;");
            shell.AddContent(5, Nav);
            shell.AddMarkupContent(6, "\n            ");

            shell.OpenElement(7, "div");
            shell.AddAttribute(8, "class", "flex-grow-1 d-flex flex-column main-content-area");
            shell.AddAttribute(9, "style", "height:100dvh; overflow:hidden; min-width:0;");
            shell.OpenComponent<TopBar>(10);
            shell.CloseComponent();
            shell.AddMarkupContent(11, "\n                ");

            shell.OpenElement(12, "main");
            shell.AddAttribute(13, "id", "main-content");
            shell.AddAttribute(14, "class", "flex-grow-1 p-4 page-main");
            // min-height:0 lets this flex child shrink below its content height, so
            // overflow-y:auto can scroll.
            shell.AddAttribute(15, "style", "position:relative; overflow-y:auto; min-height:0;");
            // tabindex -1 lets script focus the main region without adding it to the tab order.
            shell.AddAttribute(16, "tabindex", "-1");
            shell.AddContent(17, ChildContent);
            shell.CloseElement();

            shell.CloseElement();
            shell.CloseElement();

            shell.AddMarkupContent(18, "\n\n        ");
            shell.OpenComponent<ToastStack>(19);
            // Only ToastStack gets the InteractiveServer render mode. The rest of the shell
            // renders in whatever mode its host uses.
            shell.AddComponentRenderMode(RenderMode.InteractiveServer);
            shell.CloseComponent();
        }));
        // Anonymous users still see ChildContent, just without nav or top bar, so pages reachable
        // while signed out render inside this shell.
        builder.AddComponentParameter(20, nameof(AuthorizeView.NotAuthorized), (RenderFragment<AuthenticationState>)(context => page =>
        {
            page.OpenElement(21, "div");
            page.AddAttribute(22, "style", "background:var(--bg); min-height:100dvh;");
            page.AddContent(23, ChildContent);
            page.CloseElement();
        }));
        builder.CloseComponent();
    }
}
