/*
 * Renders sensor counts per status as colored badge pills, or a short "No sensors" note when the
 * three counts add up to zero. The component hands its three parameters to the static Render,
 * which other components can also call with counts they computed themselves. Render wraps the
 * pills in one flex div and asks Pill for each status in a fixed order: online, problem, unknown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared;

public class SensorStatusCountPills : ComponentBase
{
    /// <summary>Number of online sensors (already derived from a single page query).</summary>
    [Parameter] public int Online { get; set; }

    /// <summary>Number of sensors in warning or offline.</summary>
    [Parameter] public int Problem { get; set; }

    /// <summary>Number of sensors in an unknown state.</summary>
    [Parameter] public int Unknown { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => Render(builder, Online, Problem, Unknown);

    /// <summary>Renders the pills for the given counts, or a note when there are no sensors.</summary>
    internal static void Render(RenderTreeBuilder builder, int online, int problem, int unknown)
    {
        // With counts such as 0, 0 and 0 the note replaces the wrapper, so no empty div is drawn.
        if (online + problem + unknown == 0)
        {
            builder.AddMarkupContent(0, "<span class=\"text-muted small\">No sensors</span>");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "d-flex align-items-center gap-1");
        Pill(builder, 3, online, "badge-green", "online");
        Pill(builder, 4, problem, "badge-red", "offline or warning");
        Pill(builder, 5, unknown, "badge-gray", "unknown");
        builder.CloseElement();
    }

    private static void Pill(RenderTreeBuilder builder, int sequence, int count, string colorClass, string label)
    {
        // A status with a count of zero or less gets no pill at all.
        if (count <= 0)
            return;

        // The region gives each pill its own sequence scope, so the inner numbers 0 to 9 can
        // repeat across the three calls without clashing.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "badge-sev badge-round " + colorClass);
        builder.AddAttribute(2, "title", count.ToString() + " " + label);
        // The visible number is hidden from screen readers, which read the hidden "3 sensor(s)
        // online" text instead.
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddContent(5, count);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "visually-hidden");
        builder.AddContent(8, count);
        builder.AddContent(9, " sensor(s) " + label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
