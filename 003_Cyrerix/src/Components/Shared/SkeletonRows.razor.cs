namespace Cyrerix.Components.Shared;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

/// <summary>
/// Table-body skeleton: shimmer placeholders inside the table structure the caller's header
/// already established, followed by a visually-hidden role="status" "Loading…" row for screen
/// readers. The bar widths come from a fixed per-cell hash, clamped to 45–89%, so the rows
/// look varied but stay the same on every render.
/// </summary>
public class SkeletonRows : ComponentBase
{
    /// <summary>Number of placeholder rows.</summary>
    [Parameter] public int Rows { get; set; } = 8;

    /// <summary>Number of table cells per row.</summary>
    [Parameter, EditorRequired] public int Columns { get; set; }

    /// <summary>
    /// Per-cell bar width in percent, spread across the 45–89% range rather than repeating one
    /// width for every row/column combination.
    /// </summary>
    private static int Width(int row, int col) => 45 + ((row * 7 + col * 13) % 45);

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rows of zero or less render no shimmer rows, but the status row still follows.
        for (int row = 0; row < Rows; row++)
        {
            builder.OpenElement(0, "tr");
            // Placeholder rows are hidden from assistive technology so readers do not walk through
            // empty cells.
            builder.AddAttribute(1, "aria-hidden", "true");
            for (int col = 0; col < Columns; col++)
            {
                builder.OpenElement(2, "td");
                builder.OpenElement(3, "span");
                builder.AddAttribute(4, "class", "skeleton skeleton-text");
                builder.AddAttribute(5, "style", "width:" + Width(row, col) + "%;");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(6, "tr");
        builder.AddAttribute(7, "class", "visually-hidden");
        builder.OpenElement(8, "td");
        // The status cell spans every column so the hidden row fits the caller's table shape.
        builder.AddAttribute(9, "colspan", Columns);
        builder.AddAttribute(10, "role", "status");
        builder.AddContent(11, "Loading…");
        builder.CloseElement();
        builder.CloseElement();
    }
}
