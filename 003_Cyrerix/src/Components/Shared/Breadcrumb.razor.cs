/*
 * Renders the given items as a slash-separated breadcrumb trail inside a labelled nav element, or
 * renders nothing when the list is null or empty. Each item except the last becomes a link when it
 * has an Href; the last item, and any item without one, becomes plain text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared;

public class Breadcrumb : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The null check matters because a parent can pass null explicitly; an empty list gives no
        // empty nav element either.
        if (Items != null && Items.Any())
        {
    __builder.OpenElement(0, "nav");
    __builder.AddAttribute(1, "class", "mb-3");
    __builder.AddAttribute(2, "aria-label", "Breadcrumb");
    __builder.AddAttribute(3, "style", "font-size:var(--fs-xs); color:var(--text-muted);");
            for (var i = 0; i < Items.Count; i++)
            {
// A separator goes before every item but the first, so three items give two slashes.
if (i > 0) {
    __builder.AddMarkupContent(4, "<span style=\"margin:0 0.35rem; opacity:0.4;\" aria-hidden=\"true\">/</span>");
}
                // The last item is never a link, even if it has an Href.
                if (i < Items.Count - 1 && Items[i].Href != null)
                {
    __builder.OpenElement(5, "a");
    __builder.AddAttribute(6, "href", Items[i].Href);
    __builder.AddAttribute(7, "style", "color:var(--text-muted); text-decoration:none;");
    __builder.AddAttribute(8, "class", "breadcrumb-link");
    __builder.AddContent(9, Items[i].Label);
    __builder.CloseElement();
                }
                else
                {
    __builder.OpenElement(10, "span");
    __builder.AddAttribute(11, "style", "color:var(--text-primary);");
    // Blazor leaves out an attribute whose value is null, so only the last item carries
    // aria-current.
    __builder.AddAttribute(12, "aria-current", i == Items.Count - 1 ? "page" : null);
    __builder.AddContent(13, Items[i].Label);
    __builder.CloseElement();
                }
            }
    __builder.CloseElement();
        }
    }

    [Parameter]
    public List<BreadcrumbItem> Items { get; set; } = new();
}
