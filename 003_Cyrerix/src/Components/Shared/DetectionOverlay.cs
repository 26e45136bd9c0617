using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Services.Detection;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Wraps a camera picture (the child content) and draws detection boxes over it, each with its
/// label and confidence, coloured by the label's group. Box corners are 0..1 fractions of the
/// frame. With <see cref="DetectionFit.Contain"/> the boxes span the wrapper, which shrinks to the
/// picture; with <see cref="DetectionFit.Cover"/> and a known frame size they span a layer of the
/// frame's aspect ratio that covers the wrapper and is centred in it, as an
/// <c>object-fit:cover</c> picture is.
/// </summary>
public class DetectionOverlay : ComponentBase
{
    /// <summary>The boxes to draw; null draws none.</summary>
    [Parameter] public IReadOnlyList<Detection>? Items { get; set; }

    /// <summary>Whether the boxes are drawn.</summary>
    [Parameter] public bool Show { get; set; } = true;

    /// <summary>Smaller labels, for thumbnails and tiles.</summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>Style for the wrapper.</summary>
    [Parameter] public string? Style { get; set; }

    [Parameter] public DetectionFit Fit { get; set; } = DetectionFit.Contain;

    /// <summary>The frame's size in pixels, for <see cref="DetectionFit.Cover"/>; 0 when unknown.</summary>
    [Parameter] public int ImageWidth { get; set; }
    [Parameter] public int ImageHeight { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var cover = Fit == DetectionFit.Cover;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", (cover
            ? "position:relative; display:block; overflow:hidden;"
            : "position:relative; display:inline-block; max-width:100%;") + " " + Style);
        builder.AddContent(2, ChildContent);

        if (Show && Items is { Count: > 0 } items)
        {
            // The layer the fractions refer to: the whole wrapper, or, for a covered frame of known
            // size, the frame's own box overflowing the wrapper on one axis.
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "aria-hidden", "true");
            builder.AddAttribute(5, "style", cover && ImageWidth > 0 && ImageHeight > 0
                ? "position:absolute; left:50%; top:50%; transform:translate(-50%,-50%); min-width:100%; min-height:100%; aspect-ratio:"
                  + ImageWidth.ToString(CultureInfo.InvariantCulture) + "/" + ImageHeight.ToString(CultureInfo.InvariantCulture) + "; pointer-events:none;"
                : "position:absolute; inset:0; pointer-events:none;");
            foreach (var d in items)
            {
                var color = DetectionDisplay.ColorVar(d.Label);
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "style",
                    "position:absolute; box-sizing:border-box;"
                    + " left:" + Percent(d.X1) + "; top:" + Percent(d.Y1)
                    + "; width:" + Percent(d.X2 - d.X1) + "; height:" + Percent(d.Y2 - d.Y1)
                    + "; border:" + (Compact ? "1px" : "2px") + " solid " + color + "; border-radius:2px;");
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "style",
                    "position:absolute; left:-1px; bottom:100%; padding:0 0.25rem; white-space:nowrap; color:#fff; background:" + color
                    + "; font-size:" + (Compact ? "0.6rem" : "var(--fs-xs)") + "; line-height:1.4;");
                builder.AddContent(10, DetectionDisplay.Label(d));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static string Percent(float fraction) =>
        (Math.Clamp(fraction, 0f, 1f) * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
