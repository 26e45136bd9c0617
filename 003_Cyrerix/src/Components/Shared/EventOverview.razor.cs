/*
 * Renders a collapsible stats header for an event feed with three states. While Stats is null it
 * shows a loading skeleton. When this week and last week both count zero it shows an empty panel
 * with the caller's hint. Otherwise it shows hour, day and week tiles, each paired with its
 * previous period. The expanded flag is local component state, so each instance starts open and
 * toggles on its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The foldable stats panel above an event feed. Each count sits next to its
/// previous period so the trend is visible without setting a report up.
/// </summary>
public class EventOverview : ComponentBase
{
    /// <summary>What to say when this and last week's counts are zero:
    /// visitors and edge devices do different things.</summary>
    [Parameter, EditorRequired] public string EmptyHint { get; set; } = "";

    /// <summary>
    /// Null means still loading; the caller supplies the object once counts are available.
    /// </summary>
    [Parameter] public EventStats? Stats { get; set; }

    /// <summary>
    /// Starts open; toggled only by the header button and not persisted between instances.
    /// </summary>
    private bool expanded = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "card-btn d-flex align-items-center gap-2 mb-2");
        builder.AddAttribute(3, "style", "width:auto; user-select:none;");
        // Mirrors the expanded state so assistive technology knows whether the panel is open.
        builder.AddAttribute(4, "aria-expanded", expanded ? "true" : "false");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { expanded = !expanded; }));
        builder.AddMarkupContent(6, "<span class=\"text-muted small fw-semibold\" style=\"text-transform:uppercase; letter-spacing:0.05em; font-size:var(--fs-xs);\">Overview</span>");
        builder.OpenElement(7, "i");
        builder.AddAttribute(8, "class", $"bi bi-chevron-{(expanded ? "up" : "down")} text-muted");
        builder.AddAttribute(9, "aria-hidden", "true");
        builder.AddAttribute(10, "style", "font-size:var(--fs-xs);");
        builder.CloseElement();
        builder.CloseElement();

        // When collapsed, only the header button renders and the stats are skipped entirely.
        if (!expanded)
        {
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mb-4");
        if (Stats is null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "event-stats");
            builder.AddAttribute(15, "role", "status");
            builder.AddAttribute(16, "aria-label", "Loading event counts");
            // Three placeholders match the three tiles drawn once Stats arrives, so the layout
            // keeps its size. Reusing sequence 17 inside the loop is valid, since the loop emits
            // the same frame each time.
            for (var i = 0; i < 3; i++)
            {
                builder.AddMarkupContent(17, "<div class=\"event-stat\"><span class=\"skeleton skeleton-text\" style=\"width:45%;\"></span><span class=\"skeleton\" style=\"width:35%; height:2.2rem; margin:0.45rem 0 0.6rem;\"></span><span class=\"skeleton skeleton-text\" style=\"width:70%;\"></span></div>");
            }
            builder.CloseElement();
        }
        else if (Stats.WeekCount == 0 && Stats.LastWeekCount == 0)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "panel text-center py-4");
            builder.AddMarkupContent(20, "<i class=\"bi bi-activity\" aria-hidden=\"true\" style=\"font-size:1.8rem; color:var(--text-muted); display:block; margin-bottom:0.5rem;\"></i>");
            builder.AddMarkupContent(21, "<div class=\"panel-title mb-1\" style=\"font-size:var(--fs-base);\">No events yet</div>");
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "text-muted small mb-0");
            builder.AddContent(24, EmptyHint);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "event-stats");
            // Each Tile call uses six sequence numbers, from start to start+5. Starting at 27, 34
            // and 41 gives 27–32, 34–39 and 41–46, which keeps the tiles from overlapping.
            Tile(builder, 27, "bi-clock", "Current hour", Stats.HourCount, Stats.PreviousHourCount, "last hour");
            Tile(builder, 34, "bi-calendar-day", "Today", Stats.TodayCount, Stats.YesterdayCount, "yesterday");
            Tile(builder, 41, "bi-calendar-week", "This week", Stats.WeekCount, Stats.LastWeekCount, "last week");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Passes the current and previous counts as separate parameters; comparing them is left to
    /// EventStatTile.
    /// </summary>
    private static void Tile(RenderTreeBuilder builder, int sequence, string icon, string label, int count, int previous, string previousLabel)
    {
        builder.OpenComponent<EventStatTile>(sequence);
        builder.AddComponentParameter(sequence + 1, "Icon", icon);
        builder.AddComponentParameter(sequence + 2, "Label", label);
        builder.AddComponentParameter(sequence + 3, "Count", count);
        builder.AddComponentParameter(sequence + 4, "Previous", previous);
        builder.AddComponentParameter(sequence + 5, "PreviousLabel", previousLabel);
        builder.CloseComponent();
    }
}
