/*
 * Shows a code string in a focusable pre block, with an optional caption above it and a copy
 * button. The button sends the current Code text to the browser function clipCopy through JS
 * interop. The caption also names the block and the button for screen readers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Cyrerix.Components.Shared;

public class CodeSample : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public string? Caption { get; set; }
    [Parameter, EditorRequired] public string Code { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "code-sample");
        if (!string.IsNullOrEmpty(Caption))
        {
    __builder.OpenElement(2, "div");
    __builder.AddAttribute(3, "class", "code-sample-caption");
    __builder.AddContent(4, Caption);
    __builder.CloseElement();
        }
    __builder.OpenElement(5, "div");
    __builder.AddAttribute(6, "class", "code-sample-body");
    __builder.OpenElement(7, "pre");
    // A tabindex of zero lets keyboard users focus the block and scroll long code.
    __builder.AddAttribute(8, "tabindex", "0");
    // This falls back only when Caption is null, because ?? does not replace an empty string.
    __builder.AddAttribute(9, "aria-label", Caption ?? "Code sample");
    __builder.OpenElement(10, "code");
    __builder.AddContent(11, Code);
    __builder.CloseElement();
    __builder.CloseElement();
    __builder.AddMarkupContent(12, "\r\n        ");
    __builder.OpenComponent<IconButton>(13);
    __builder.AddComponentParameter(14, "Icon", "bi-clipboard");
    __builder.AddComponentParameter(15, "Label", "Copy " + (Caption ?? "the code"));
    __builder.AddComponentParameter(16, "CssClass", "code-sample-copy");
    __builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
    __builder.CloseComponent();
    __builder.CloseElement();
    __builder.CloseElement();
    }

    private async Task Copy()
    {
        // A JSDisconnectedException means the browser connection is gone and there is nothing to
        // copy into, so it is swallowed. Any other exception still propagates.
        try { await JS.InvokeVoidAsync("clipCopy", Code); }
        catch (JSDisconnectedException) { }
    }
}
