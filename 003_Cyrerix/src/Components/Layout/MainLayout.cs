/*
 * Lays out standard pages by rendering AppShell with NavMenu as its Nav fragment and the routed
 * page's Body as ChildContent. The structure mirrors the account layout, but with the main
 * navigation sidebar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AppShell>(0);
        builder.AddComponentParameter(1, nameof(AppShell.Nav), (RenderFragment)(nav =>
        {
            nav.OpenComponent<NavMenu>(2);
            nav.CloseComponent();
        }));
        builder.AddComponentParameter(3, nameof(AppShell.ChildContent), (RenderFragment)(content =>
        {
            content.AddContent(4, Body);
        }));
        builder.CloseComponent();
    }
}
