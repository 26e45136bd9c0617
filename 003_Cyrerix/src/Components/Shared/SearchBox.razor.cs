using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A search input with a magnifying-glass icon.
/// </summary>
/// <remarks>
/// The size and margins come in through Class and Style; any other attribute falls through
/// to the input.
/// </remarks>
public class SearchBox : ComponentBase
{
    /// <summary>
    /// The input's id, which its label points at. Required.
    /// </summary>
    [Parameter, EditorRequired] public string Id { get; set; } = "";

    /// <summary>Optional label for the field, visually hidden but read by screen
    /// readers.</summary>
    [Parameter] public string? Label { get; set; }

    /// <summary>The hint shown while the field is empty. It is not a label and should not be
    /// relied on as one.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>The search text.</summary>
    [Parameter] public string? Value { get; set; }

    /// <summary>Fires on every keystroke rather than on blur: filtering should happen as the
    /// person types, not after they have left the box.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Layout classes for the wrapper that positions it. Optional.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Inline style for the wrapper that positions it. Optional.</summary>
    [Parameter] public string? Style { get; set; }

    /// <summary>
    /// Any other attributes passed to the component, set on the input.
    /// </summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public Dictionary<string, object>? Rest { get; set; }

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // With no Class the result is "search-field " with a trailing space, which the browser
        // ignores.
        __builder.AddAttribute(1, "class", "search-field " + Class);
        __builder.AddAttribute(2, "style", Style);
        // Without a Label no label is rendered, and the input is named only by whatever Rest
        // supplies. The placeholder alone is not a name.
        if (Label is not null)
        {
            __builder.OpenElement(3, "label");
            __builder.AddAttribute(4, "for", Id);
            __builder.AddAttribute(5, "class", "visually-hidden");
            __builder.AddContent(6, Label);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(7, "<i class=\"bi bi-search search-field-icon\" aria-hidden=\"true\"></i>");
        __builder.OpenElement(8, "input");
        __builder.AddAttribute(9, "id", Id);
        __builder.AddAttribute(10, "type", "search");
        __builder.AddAttribute(11, "class", "field-input");
        __builder.AddAttribute(12, "placeholder", Placeholder);
        __builder.AddAttribute(13, "value", Value);
        // oninput fires on each keystroke, where onchange would wait for blur.
        __builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        // The captured attributes are added after the fixed ones, so one with the same name, such
        // as class, replaces the fixed value.
        __builder.AddMultipleAttributes(15, Rest);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// A null event value is passed through as null rather than as an empty string.
    /// </summary>
    Task OnInput(ChangeEventArgs e) => ValueChanged.InvokeAsync(e.Value?.ToString());
}
