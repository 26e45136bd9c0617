namespace Cyrerix.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// A loading placeholder for a non-table block (dashboard KPI row, a card, a chart area), painted
/// with the shared skeleton shimmer (<c>&lt;span class="skeleton"&gt;</c>).
///
/// A visually-hidden role="status" span announces the state to screen readers, the visual
/// paint being aria-hidden; <c>Announce = false</c> leaves the announcement to the page's own
/// live text.
/// </summary>
public class SkeletonBlock : ComponentBase
{
    /// <summary>Extra CSS classes.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>The CSS width of the placeholder.</summary>
    [Parameter] public string Width { get; set; } = "100%";

    /// <summary>The CSS height of the placeholder.</summary>
    [Parameter] public string Height { get; set; } = "4rem";

    /// <summary>Accessible announcement — what a visual spinner said ("Loading the data…").</summary>
    [Parameter] public string Label { get; set; } = "Loading…";

    /// <summary>
    /// Emit the visually-hidden role="status" label. False when the placeholder sits inside
    /// another labelled region.
    /// </summary>
    [Parameter] public bool Announce { get; set; } = true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The shimmer span is aria-hidden; only the separate status span speaks to screen readers.
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "skeleton " + Class);
        // Width and Height are put into the style as they are, so they must be valid CSS lengths.
        builder.AddAttribute(2, "style", "width:" + Width + "; height:" + Height + ";");
        builder.AddAttribute(3, "aria-hidden", "true");
        builder.CloseElement();
        // With Announce false, only the silent shimmer is rendered and nothing is announced.
        if (!Announce)
            return;
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "visually-hidden");
        builder.AddAttribute(6, "role", "status");
        builder.AddContent(7, Label);
        builder.CloseElement();
    }
}
