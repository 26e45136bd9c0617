using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Small icon-only action button (Bootstrap Icons) with an accessible label,
/// for row/card actions. Renders an &lt;a&gt; when Href is set, otherwise a &lt;button&gt;,
/// used both as a form submitter and as a row action (set StopPropagation to avoid
/// the parent row's click handler).
/// </summary>
public class IconButton : ComponentBase
{
    [Parameter] [EditorRequired] public string Icon { get; set; } = "";
    [Parameter] [EditorRequired] public string Label { get; set; } = "";
    [Parameter] public string Type { get; set; } = "button";
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public bool Danger { get; set; }
    [Parameter] public bool Plain { get; set; }
    [Parameter] public bool Active { get; set; }
    [Parameter] public bool? Pressed { get; set; }
    [Parameter] public bool Disabled { get; set; }
    /// <summary>Stop the click bubbling to the parent row (e.g. a row that edits on click).</summary>
    [Parameter] public bool StopPropagation { get; set; }
    [Parameter] public string? CssClass { get; set; }

    /// <summary>Extra DOM attributes (e.g. data-row-action) forwarded to the underlying element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per call site so the diff can match elements across renders; the
    /// link and button branches use disjoint ranges (0-10 and 11-23), so new attributes need unused
    /// numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Unset flags leave empty strings, so the class string can hold extra spaces, which the
        // browser ignores.
        var dangerClass = Danger ? "danger" : "";
        var plainClass = Plain ? "plain" : "";
        var iconClass = "bi " + Icon;

        if (!string.IsNullOrEmpty(Href))
        {
            // Link variant: navigates, no type/disabled/pressed state.
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", Href);
            builder.AddAttribute(2, "class", $"icon-btn {dangerClass} {plainClass} {CssClass}");
            builder.AddAttribute(3, "aria-label", Label);
            builder.AddAttribute(4, "title", Label);
            // With no OnClick bound, the created callback has no delegate, and invoking it is a
            // no-op, so navigation by href still happens.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.AddEventStopPropagationAttribute(6, "onclick", StopPropagation);
            // Added after the built-in attributes, so a captured attribute with the same name
            // (such as class or title) replaces the value set above.
            builder.AddMultipleAttributes(7, AdditionalAttributes);
            builder.OpenElement(8, "i");
            builder.AddAttribute(9, "class", iconClass);
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        // Null makes Blazor omit aria-pressed entirely, so a button with no Pressed value is not
        // announced as a toggle; false renders aria-pressed="false".
        string? pressedValue = null;
        if (Pressed.HasValue)
        {
            pressedValue = Pressed.Value ? "true" : "false";
        }
        var activeClass = Active ? "active" : "";

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", Type);
        builder.AddAttribute(13, "class", $"icon-btn {dangerClass} {plainClass} {activeClass} {CssClass}");
        builder.AddAttribute(14, "aria-label", Label);
        builder.AddAttribute(15, "title", Label);
        // A bool attribute value is rendered only when true, so false leaves no disabled attribute
        // in the markup.
        builder.AddAttribute(16, "disabled", Disabled);
        builder.AddAttribute(17, "aria-pressed", pressedValue);
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        builder.AddEventStopPropagationAttribute(19, "onclick", StopPropagation);
        builder.AddMultipleAttributes(20, AdditionalAttributes);
        builder.OpenElement(21, "i");
        builder.AddAttribute(22, "class", iconClass);
        builder.AddAttribute(23, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
    }
}
