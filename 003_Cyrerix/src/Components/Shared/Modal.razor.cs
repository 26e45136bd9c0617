/*
 * Renders a dialog panel inside a full-screen overlay. The component never hides itself: backdrop
 * clicks, the Escape key and the close button only invoke `OnClose`, and the parent removes the
 * modal. After the first render it passes the panel element to `cyrerixUi.dialogOpened`. On
 * disposal it calls `cyrerixUi.dialogClosed` only if that opening call succeeded. A per-instance
 * heading id ties the panel's accessible name to the title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Cyrerix.Components.Shared;

public class Modal : ComponentBase, IAsyncDisposable
{
    [Inject] IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The N format gives 32 hex digits with no dashes, so several open dialogs never share a
    /// heading id.
    /// </summary>
    private readonly string _titleId = $"dlg-{Guid.NewGuid():N}";
    private ElementReference _panel;
    private bool _opened;

    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter] public string MaxWidth { get; set; } = "460px";
    [Parameter] public bool ShowClose { get; set; } = true;
    [Parameter] public bool CloseOnBackdrop { get; set; } = true;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        // The backdrop handler checks `CloseOnBackdrop` before invoking `OnClose`.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdrop));

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-panel " + CssClass);
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", _titleId);
        // A tabindex of -1 lets script focus the panel without adding it to the tab order.
        builder.AddAttribute(8, "tabindex", "-1");
        builder.AddAttribute(9, "style", "max-width:" + MaxWidth + ";");
        // Stops clicks inside the panel from bubbling to the overlay and closing the dialog.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);
        // Keydown events from any focused descendant bubble here, so Escape works anywhere inside
        // the panel.
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
        builder.AddElementReferenceCapture(12, value => _panel = value);

        // With a custom header the title is still rendered, visually hidden, so `aria-labelledby`
        // always resolves.
        if (Header != null)
        {
            builder.AddContent(13, Header);
            builder.OpenElement(14, "h2");
            builder.AddAttribute(15, "id", _titleId);
            builder.AddAttribute(16, "class", "visually-hidden");
            builder.AddContent(17, Title);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "modal-header");
            builder.OpenElement(20, "h2");
            builder.AddAttribute(21, "id", _titleId);
            builder.AddAttribute(22, "class", "modal-title");
            builder.AddContent(23, Title);
            builder.CloseElement();
            if (ShowClose)
            {
                builder.OpenComponent<IconButton>(24);
                builder.AddComponentParameter(25, "Icon", "bi-x-lg");
                builder.AddComponentParameter(26, "Label", "Close");
                builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.AddContent(28, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            await JS.InvokeVoidAsync("cyrerixUi.dialogOpened", _panel);
            // Only set after the call succeeds, so disposal never sends a close for a dialog that
            // script never registered.
            _opened = true;
        }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
    }

    private Task HandleBackdrop() => CloseOnBackdrop ? OnClose.InvokeAsync() : Task.CompletedTask;

    private Task HandleKey(KeyboardEventArgs e) =>
        e.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // If the first render never completed the open call, disposal makes no script call.
        if (!_opened) return;
        try
        {
            await JS.InvokeVoidAsync("cyrerixUi.dialogClosed", _panel);
        }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
    }
}
