/*
 * Renders a date-and-time field as a button that toggles a popup panel with a month grid, a time
 * box and Today, Clear and Done buttons. The component never keeps its own copy of the value: each
 * pick, time edit or clear goes out through ValueChanged, and the display reflects it only once
 * the caller passes it back in as Value. The only internal state is whether the panel is open and
 * which month it shows, both set when the panel opens. BuildRenderTree draws the button and, while
 * open, hands the panel body to the three Build helpers in order.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A date and time field: a button showing the value (or the placeholder) that opens a month
/// calendar with a time box. Picking a day keeps the time already set, or takes
/// <see cref="DefaultTime"/> when there was none; Clear sets the value back to null. All times are
/// the organisation's local wall-clock times, as the callers' <see cref="Today"/> is.
/// </summary>
public class DateTimePicker : ComponentBase
{
    /// <summary>The button's id, for the caller's &lt;label for&gt;.</summary>
    [Parameter] public string? Id { get; set; }

    /// <summary>Accessible name of the calendar and its time box ("From").</summary>
    [Parameter] public string Label { get; set; } = "";

    /// <summary>Text shown while there is no value.</summary>
    [Parameter] public string Placeholder { get; set; } = "";

    /// <summary>Today's date: marked in the calendar and the month it opens on without a value.</summary>
    [Parameter] public DateTime Today { get; set; } = DateTime.Today;

    /// <summary>The time a picked day gets when no time was set yet.</summary>
    [Parameter] public TimeOnly DefaultTime { get; set; }

    /// <summary>
    /// Two-way binding pair: the component reads Value but never assigns it, so a caller that
    /// ignores ValueChanged leaves the field showing its old value.
    /// </summary>
    [Parameter] public DateTime? Value { get; set; }
    [Parameter] public EventCallback<DateTime?> ValueChanged { get; set; }

    /// <summary>
    /// Only Toggle, Close and Clear change this; while it is false, no backdrop or panel is
    /// rendered.
    /// </summary>
    private bool _open;
    // First day of the month the calendar shows.
    private DateTime _month;

    /// <summary>
    /// Monday-first order, matching the column offset that BuildDays computes.
    /// </summary>
    private static readonly string[] WeekDays = { "Mo", "Tu", "We", "Th", "Fr", "Sa", "Su" };

    /// <summary>
    /// Opening resets the shown month to the month of Value, or of Today when there is no value, so
    /// months browsed to earlier are not kept between openings.
    /// </summary>
    private void Toggle()
    {
        _open = !_open;
        if (_open)
        {
            var shown = Value ?? Today;
            _month = new DateTime(shown.Year, shown.Month, 1);
        }
    }

    private void Close() => _open = false;

    /// <summary>
    /// _month is always the 1st of a month, and every month has a 1st, so AddMonths never has to
    /// clamp the day.
    /// </summary>
    private void ShiftMonth(int months) => _month = _month.AddMonths(months);

    // The caller stores the value and hands it back as Value on its next render.
    private Task Set(DateTime? value) => ValueChanged.InvokeAsync(value);

    /// <summary>
    /// Keeps the time of day of the current Value; for example, with a value at 14:30, clicking any
    /// day sends that day at 14:30. The panel stays open afterwards.
    /// </summary>
    private Task PickDay(DateTime day) =>
        Set(day.Date + (Value?.TimeOfDay ?? DefaultTime.ToTimeSpan()));

    /// <summary>
    /// A browser time input reports "HH:mm", which TryParse reads with the invariant culture;
    /// anything that does not parse sends nothing.
    /// </summary>
    private Task SetTime(ChangeEventArgs e)
    {
        // An emptied time box keeps the value as it was.
        if (!TimeOnly.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var time))
            return Task.CompletedTask;
        // With no value yet, a typed time lands on Today's date.
        return Set((Value ?? Today).Date + time.ToTimeSpan());
    }

    /// <summary>
    /// The panel is marked closed before the callback runs, so the render that follows it no longer
    /// shows the panel.
    /// </summary>
    private async Task Clear()
    {
        _open = false;
        await Set(null);
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position; the loops in BuildDays reuse the
    /// same numbers for every row and cell.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filter-dropdown");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "id", Id);
        builder.AddAttribute(5, "class", "field-input d-flex align-items-center gap-2 text-start");
        builder.AddAttribute(6, "aria-haspopup", "dialog");
        builder.AddAttribute(7, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddMarkupContent(9, "<i class=\"bi bi-calendar3\" aria-hidden=\"true\"></i>");
        builder.OpenElement(10, "span");
        // A null class value leaves the attribute out, so the muted style applies only to the
        // placeholder.
        builder.AddAttribute(11, "class", Value is null ? "text-muted" : null);
        builder.AddContent(12, Value is { } v ? v.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : Placeholder);
        builder.CloseElement();
        builder.CloseElement();

        // The backdrop is emitted before the panel.
        if (_open)
        {
            // A click anywhere outside the panel closes it.
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "filter-drop-backdrop");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "filter-drop-panel");
            builder.AddAttribute(18, "role", "dialog");
            builder.AddAttribute(19, "aria-label", Label);
            builder.AddAttribute(20, "style", "min-width:260px; max-height:none;");
            BuildMonthHeader(builder);
            BuildDays(builder);
            BuildFooter(builder);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildMonthHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "d-flex align-items-center justify-content-between mb-2");
        builder.OpenComponent<IconButton>(32);
        builder.AddComponentParameter(33, "Icon", "bi-chevron-left");
        builder.AddComponentParameter(34, "Label", "Previous month");
        builder.AddComponentParameter(35, "Plain", true);
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftMonth(-1)));
        builder.CloseComponent();
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "fw-semibold small");
        builder.AddAttribute(39, "aria-live", "polite");
        builder.AddContent(40, _month.ToString("MMMM yyyy", CultureInfo.InvariantCulture));
        builder.CloseElement();
        builder.OpenComponent<IconButton>(41);
        builder.AddComponentParameter(42, "Icon", "bi-chevron-right");
        builder.AddComponentParameter(43, "Label", "Next month");
        builder.AddComponentParameter(44, "Plain", true);
        builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShiftMonth(1)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildDays(RenderTreeBuilder builder)
    {
        // Weeks start on Monday; the grid begins with the Monday on or before the 1st.
        var lead = ((int)_month.DayOfWeek + 6) % 7;
        var start = _month.AddDays(-lead);
        // Ceiling of (lead + days in month) / 7. A 31-day month starting on a Sunday gives (6 + 31
        // + 6) / 7 = 6 weeks; a 28-day month starting on a Monday gives (0 + 28 + 6) / 7 = 4.
        var weeks = (lead + DateTime.DaysInMonth(_month.Year, _month.Month) + 6) / 7;

        builder.OpenElement(50, "table");
        builder.AddAttribute(51, "class", "w-100 text-center small");
        builder.AddAttribute(52, "role", "grid");
        builder.OpenElement(53, "thead");
        builder.OpenElement(54, "tr");
        foreach (var name in WeekDays)
        {
            builder.OpenElement(55, "th");
            builder.AddAttribute(56, "scope", "col");
            builder.AddAttribute(57, "class", "text-muted fw-normal");
            builder.AddContent(58, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(59, "tbody");
        for (var w = 0; w < weeks; w++)
        {
            builder.OpenElement(60, "tr");
            for (var d = 0; d < 7; d++)
            {
                var day = start.AddDays(w * 7 + d);
                // A null Value makes the comparison false. day is at midnight because _month is,
                // so only the date part of Value matters.
                var selected = Value?.Date == day;
                builder.OpenElement(61, "td");
                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "button");
                builder.AddAttribute(64, "class", "btn-filter justify-content-center w-100 px-0 " + (selected ? "active" : ""));
                // Days from the neighbouring months are dimmed, and today is bold.
                builder.AddAttribute(65, "style", (day.Month != _month.Month ? "opacity:0.5;" : "") + (day == Today.Date ? "font-weight:700;" : ""));
                builder.AddAttribute(66, "aria-label", day.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture));
                builder.AddAttribute(67, "aria-pressed", selected ? "true" : "false");
                // A null value drops aria-current from every day except today.
                builder.AddAttribute(68, "aria-current", day == Today.Date ? "date" : null);
                // day is declared inside the loop, so each lambda captures its own date rather
                // than the last one.
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDay(day)));
                builder.AddContent(70, day.Day);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "d-flex align-items-center gap-2 mt-2");
        builder.OpenElement(82, "input");
        builder.AddAttribute(83, "type", "time");
        builder.AddAttribute(84, "class", "field-input");
        builder.AddAttribute(85, "aria-label", Label + " time");
        // Shows the value's time, or DefaultTime when there is no value, at minute precision.
        builder.AddAttribute(86, "value", (Value is { } v ? TimeOnly.FromDateTime(v) : DefaultTime).ToString("HH:mm", CultureInfo.InvariantCulture));
        builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SetTime));
        builder.CloseElement();
        builder.OpenElement(88, "button");
        builder.AddAttribute(89, "type", "button");
        builder.AddAttribute(90, "class", "btn-ghost");
        // Goes through PickDay, so it keeps the time already set just as a grid click does.
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickDay(Today)));
        builder.AddContent(92, "Today");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "d-flex justify-content-between mt-2");
        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "link-btn small");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
        builder.AddContent(99, "Clear");
        builder.CloseElement();
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "class", "btn-accent");
        // Done only closes the panel, because every change has already been sent through
        // ValueChanged.
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(104, "Done");
        builder.CloseElement();
        builder.CloseElement();
    }
}
