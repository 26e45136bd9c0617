/*
 * Renders an armed-status badge for the armed profiles, and renders nothing when the list is null
 * or empty. Its colour and icon classes come from the shared armed-status badge parts, and the
 * caller's CssClass is appended after them. The visible text names the single profile or gives a
 * count, while the title tooltip lists every profile name.
 */
using Microsoft.AspNetCore.Components;
using Cyrerix.Models;
using Cyrerix.Services.Arming;

namespace Cyrerix.Components.Shared;

public class ArmedBadge : ComponentBase
{
    [Parameter] public IReadOnlyList<CachedProfile>? Profiles { get; set; }
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Null and empty lists both stop here, so Text and Title can use the null-forgiving
        // operator on Profiles.
        if (Profiles is { Count: > 0 })
        {
            var (cssClass, icon, _) = DisplayHelpers.ArmedStatusBadgeParts(armed: true);
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", $"status-badge {cssClass} armed-badge {CssClass}");
            __builder.AddAttribute(2, "title", Title);
            __builder.OpenElement(3, "i");
            __builder.AddAttribute(4, "class", $"bi {icon}");
            __builder.AddAttribute(5, "aria-hidden", "true");
            __builder.CloseElement();
            __builder.AddMarkupContent(6, "\r\n        ");
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "armed-badge-text");
            __builder.AddContent(9, Text);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// One profile named Garage gives "Armed · Garage", and three profiles give "Armed · 3
    /// profiles".
    /// </summary>
    private string Text => Profiles! is [var one]
        ? $"Armed · {one.Name}"
        : $"Armed · {Profiles!.Count} profiles";

    private string Title => "Armed: " + string.Join(", ", Profiles!.Select(p => p.Name));
}
