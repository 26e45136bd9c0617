/*
 * Renders one schedule entry card whose inputs write straight into the ScheduleEntryForm passed in
 * and then call OnChanged, so the parent can refresh. When Form.Kind is at its default value, the
 * card draws the recurring layout: day pills, an all-day checkbox and, unless the entry is all
 * day, From and To time inputs. Any other Kind draws the exception layout, with two date-time
 * pickers. Every element id is the Id parameter plus a fixed suffix, so the labels, for attributes
 * and aria-labelledby keep pointing at the same elements across renders. ReadOnly hides the remove
 * button, disables the checkbox and time inputs, and is passed on to DayPills.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Services.Schedules;

namespace Cyrerix.Components.Shared;

/// <summary>
/// One schedule card's editor: the when-part of a ScheduleEntryForm, drawn for its kind,
/// with a remove button at its head.
/// </summary>
/// <remarks>
/// A recurring card takes which days it applies on and between what times of day; an
/// exception takes the two instants it covers. The card takes an Id so its inputs' labels
/// stay tied to them.
/// </remarks>
public class ScheduleEntryEditor : ComponentBase
{
    /// <summary>The entry's when-fields, edited in place as the card is bound.</summary>
    [Parameter, EditorRequired] public ScheduleEntryForm Form { get; set; } = new();

    /// <summary>The heading across the card.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>Refreshes the screen after anything in the card changes.</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Removes the entry; the card owns nothing of the list it came from.</summary>
    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>Today's date, handed to the date pickers.</summary>
    [Parameter] public DateTime Today { get; set; } = DateTime.UtcNow.Date;

    /// <summary>
    /// Fixed for the form, so the inputs' label association and aria-labelledby survive a
    /// re-render.
    /// </summary>
    [Parameter, EditorRequired] public string Id { get; set; } = "";

    /// <summary>Showing one rather than editing it.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The title span carries this id, and the group's aria-labelledby points at it, so a
        // screen reader names the whole card by its title; with Id "e3" the id is "e3-t".
        var titleId = Id + "-t";
        // Kind at its default value means a recurring entry, and any other value takes the
        // exception branch below; the same flag picks the icon in the head.
        var recurring = Form.Kind == default;

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sched-entry");
        __builder.AddAttribute(2, "role", "group");
        __builder.AddAttribute(3, "aria-labelledby", titleId);

        // Head: icon, title and the remove button.
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "sched-entry-head");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "sched-entry-title");
        __builder.AddAttribute(8, "id", titleId);
        __builder.OpenElement(9, "i");
        __builder.AddAttribute(10, "class", "bi " + (recurring ? "bi-arrow-repeat" : "bi-calendar-event"));
        __builder.AddAttribute(11, "aria-hidden", "true");
        __builder.CloseElement();
        __builder.AddContent(12, Title);
        __builder.CloseElement();
        // In read-only mode the remove button is left out entirely rather than drawn disabled.
        if (!ReadOnly)
        {
            __builder.OpenComponent<IconButton>(13);
            __builder.AddComponentParameter(14, "Icon", "bi-trash");
            // The accessible label is built from the lowercased title: a Title of "Weekday hours"
            // gives "Remove weekday hours".
            __builder.AddComponentParameter(15, "Label", "Remove " + Title.ToLowerInvariant());
            __builder.AddComponentParameter(16, "Danger", true);
            // The click only raises OnRemove; taking the entry out of its list is left to the
            // parent.
            __builder.AddComponentParameter(17, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRemove.InvokeAsync()));
            __builder.CloseComponent();
        }
        __builder.CloseElement();

        if (recurring)
        {
            // These ids share the card's Id prefix, for example "e3-d" and "e3-all", so two cards
            // keep apart as long as each is given its own Id.
            var daysId = Id + "-d";
            var allDayId = Id + "-all";

            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "mb-3");
            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "field-label");
            __builder.AddAttribute(22, "id", daysId);
            __builder.AddContent(23, "Days");
            __builder.CloseElement();
            // DayPills edits Form.Days itself and receives OnChanged as it is, so its edits reach
            // the parent the same way this card's do; LabelId ties the pills to the "Days" span
            // above.
            __builder.OpenComponent<DayPills>(25);
            __builder.AddComponentParameter(26, "Days", Form.Days);
            __builder.AddComponentParameter(27, "LabelId", daysId);
            __builder.AddComponentParameter(28, "ReadOnly", ReadOnly);
            __builder.AddComponentParameter(29, "OnChanged", OnChanged);
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "d-flex align-items-center gap-2 mb-3");
            __builder.OpenElement(33, "input");
            __builder.AddAttribute(34, "type", "checkbox");
            __builder.AddAttribute(35, "id", allDayId);
            __builder.AddAttribute(36, "disabled", ReadOnly);
            __builder.AddAttribute(37, "checked", Form.AllDay);
            __builder.AddAttribute(38, "style", "accent-color:var(--accent);");
            // Any value that is not a boolean, null included, is read as unchecked, which turns
            // the entry back to timed hours.
            __builder.AddAttribute(39, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetAllDay(e.Value is bool b && b)));
            __builder.CloseElement();
            __builder.OpenElement(41, "label");
            __builder.AddAttribute(42, "for", allDayId);
            __builder.AddAttribute(43, "class", "field-label mb-0");
            __builder.AddAttribute(44, "style", "cursor:pointer;");
            __builder.AddContent(45, "All day");
            __builder.CloseElement();
            __builder.CloseElement();

            // An all-day entry shows no time inputs, but StartTime and EndTime stay on the form as
            // they were, because SetAllDay changes only the flag.
            if (!Form.AllDay)
            {
                var fromId = Id + "-from";
                var toId = Id + "-to";

                __builder.OpenElement(46, "div");
                __builder.AddAttribute(47, "class", "row g-2");

                __builder.OpenElement(48, "div");
                __builder.AddAttribute(49, "class", "col-6");
                __builder.OpenElement(50, "label");
                __builder.AddAttribute(51, "class", "field-label");
                __builder.AddAttribute(52, "for", fromId);
                __builder.AddContent(53, "From");
                __builder.CloseElement();
                __builder.OpenElement(55, "input");
                __builder.AddAttribute(56, "type", "time");
                __builder.AddAttribute(57, "id", fromId);
                __builder.AddAttribute(58, "class", "field-input");
                __builder.AddAttribute(59, "disabled", ReadOnly);
                // The input shows the string the form holds, and the form is written back only
                // when the input raises change.
                __builder.AddAttribute(60, "value", Form.StartTime);
                __builder.AddAttribute(61, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        // A cleared input gives null, which is stored as an empty string, so this
                        // handler never leaves StartTime null; the To handler below does the same
                        // for EndTime.
                        Form.StartTime = e.Value?.ToString() ?? string.Empty;
                        return OnChanged.InvokeAsync();
                    }));
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.OpenElement(63, "div");
                __builder.AddAttribute(64, "class", "col-6");
                __builder.OpenElement(65, "label");
                __builder.AddAttribute(66, "class", "field-label");
                __builder.AddAttribute(67, "for", toId);
                __builder.AddContent(68, "To");
                __builder.CloseElement();
                __builder.OpenElement(70, "input");
                __builder.AddAttribute(71, "type", "time");
                __builder.AddAttribute(72, "id", toId);
                __builder.AddAttribute(73, "class", "field-input");
                __builder.AddAttribute(74, "disabled", ReadOnly);
                __builder.AddAttribute(75, "value", Form.EndTime);
                __builder.AddAttribute(76, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        Form.EndTime = e.Value?.ToString() ?? string.Empty;
                        return OnChanged.InvokeAsync();
                    }));
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.CloseElement();
                __builder.AddMarkupContent(78, "<div class=\"field-help mt-2\">A window that ends before it starts runs past midnight and belongs to the day it starts on. 00:00 as the end means midnight.</div>");
            }
        }
        else
        {
            var startId = Id + "-s";
            var endId = Id + "-e";

            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "row g-2");

            __builder.OpenElement(81, "div");
            __builder.AddAttribute(82, "class", "col-12 col-md-6");
            __builder.OpenElement(83, "label");
            __builder.AddAttribute(84, "class", "field-label");
            __builder.AddAttribute(85, "for", startId);
            __builder.AddContent(86, "From");
            __builder.CloseElement();
            // Each picker writes its nullable value straight into the form and then calls
            // OnChanged, so a cleared picker leaves StartsAt or EndsAt null; Today and a midnight
            // DefaultTime are passed to both.
            __builder.OpenComponent<DateTimePicker>(88);
            __builder.AddComponentParameter(89, "Id", startId);
            __builder.AddComponentParameter(90, "Label", "From");
            __builder.AddComponentParameter(91, "Placeholder", "Select start");
            __builder.AddComponentParameter(92, "Today", Today);
            __builder.AddComponentParameter(93, "DefaultTime", new TimeOnly(0, 0));
            __builder.AddComponentParameter(94, "Value", Form.StartsAt);
            __builder.AddComponentParameter(95, "ValueChanged",
                EventCallback.Factory.Create<DateTime?>(this, v =>
                {
                    Form.StartsAt = v;
                    return OnChanged.InvokeAsync();
                }));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.OpenElement(97, "div");
            __builder.AddAttribute(98, "class", "col-12 col-md-6");
            __builder.OpenElement(99, "label");
            __builder.AddAttribute(100, "class", "field-label");
            __builder.AddAttribute(101, "for", endId);
            __builder.AddContent(102, "Until");
            __builder.CloseElement();
            __builder.OpenComponent<DateTimePicker>(104);
            __builder.AddComponentParameter(105, "Id", endId);
            __builder.AddComponentParameter(106, "Label", "Until");
            __builder.AddComponentParameter(107, "Placeholder", "Select end");
            __builder.AddComponentParameter(108, "Today", Today);
            __builder.AddComponentParameter(109, "DefaultTime", new TimeOnly(0, 0));
            __builder.AddComponentParameter(110, "Value", Form.EndsAt);
            __builder.AddComponentParameter(111, "ValueChanged",
                EventCallback.Factory.Create<DateTime?>(this, v =>
                {
                    Form.EndsAt = v;
                    return OnChanged.InvokeAsync();
                }));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.AddMarkupContent(113, "<div class=\"field-help mt-2\">The end is not included: to cover all of the 26th, end at 00:00 on the 27th.</div>");
        }

        // Closes the labelled group opened at the top, so the head and either branch's fields sit
        // inside one region named by the title.
        __builder.CloseElement();
    }

    /// <summary>
    /// Handles the checkbox by setting the flag and then notifying the parent; after the handler
    /// finishes this component renders again, and the From and To row appears or disappears to
    /// match the new value.
    /// </summary>
    async Task SetAllDay(bool allDay)
    {
        Form.AllDay = allDay;
        await OnChanged.InvokeAsync();
    }
}
