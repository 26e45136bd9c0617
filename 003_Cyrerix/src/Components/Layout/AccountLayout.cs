/*
 * Lays out account pages by rendering AppShell with AccountNav as its Nav fragment and the routed
 * page's Body as its ChildContent. Account pages keep the shared shell and get the account sidebar
 * in place of the main menu.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Layout;

public class AccountLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppShell>(0);
        builder.AddComponentParameter(1, nameof(AppShell.Nav), (RenderFragment)(nav =>
        {
            nav.OpenComponent<AccountNav>(2);
            nav.CloseComponent();
        }));
        builder.AddComponentParameter(3, nameof(AppShell.ChildContent), (RenderFragment)(content =>
        {
            content.AddContent(4, Body);
        }));
        builder.CloseComponent();
    }
}
