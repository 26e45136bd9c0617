namespace Cyrerix.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

/// <summary>
/// The severity chip with its icon, for an incident severity or, failing that, an event
/// severity. Class, icon and the incident's label come from <see cref="DisplayHelpers"/>; an
/// event severity shows its own name.
/// </summary>
public class SeverityBadge : ComponentBase
{
    /// <summary>An incident severity.</summary>
    [Parameter] public IncidentSeverity? Incident { get; set; }

    /// <summary>An event severity. Ignored when <see cref="Incident"/> is set.</summary>
    [Parameter] public EventSeverity? Event { get; set; }

    /// <summary>
    /// The hover tooltip — caller-specific text beside the severity chip. Optional.
    /// </summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>
    /// Extra CSS classes for the chip span.
    /// </summary>
    [Parameter] public string? CssClass { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An incident severity wins; Event is only used when Incident is null. With both unset
        // nothing renders.
        if (Incident is { } incident)
        {
            // Each branch gets its own region, so the chip's sequence numbers inside RenderChip do
            // not clash between the two kinds.
            builder.OpenRegion(0);
            RenderChip(builder, DisplayHelpers.SeverityClass(incident), DisplayHelpers.SeverityIcon(incident),
                DisplayHelpers.SeverityLabel(incident));
            builder.CloseRegion();
            return;
        }
        if (Event is { } severity)
        {
            builder.OpenRegion(1);
            // Event severities show the enum name directly, so renaming an enum member changes the
            // visible text.
            RenderChip(builder, DisplayHelpers.SeverityClass(severity), DisplayHelpers.SeverityIcon(severity),
                severity.ToString());
            builder.CloseRegion();
        }
    }

    private void RenderChip(RenderTreeBuilder builder, string severityClass, string icon, string text)
    {
        builder.OpenElement(0, "span");
        // A null CssClass just leaves a trailing space in the class list.
        builder.AddAttribute(1, "class", "badge-sev " + severityClass + " " + CssClass);
        // A null Title leaves out the title attribute, so there is no empty tooltip.
        builder.AddAttribute(2, "title", Title);
        builder.OpenElement(3, "i");
        builder.AddAttribute(4, "class", "bi " + icon);
        builder.AddAttribute(5, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddContent(6, text);
        builder.CloseElement();
    }
}
