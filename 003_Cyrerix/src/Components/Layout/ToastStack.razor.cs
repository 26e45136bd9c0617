/*
 * Shows a persistent error bar and a self-clearing success notice, both fed by events from the
 * injected UiErrors service. Each handler stores its message in a field and queues a re-render
 * through InvokeAsync. BuildRenderTree shows a bar only while its field is non-empty. A one-shot
 * timer clears the notice after four seconds, or its dismiss button clears it sooner. Dispose
 * releases both subscriptions and the timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Components.Shared;
using Cyrerix.Services;

namespace Cyrerix.Components.Layout;

public class ToastStack : ComponentBase, IDisposable
{
    [Inject] private UiErrors UiErrors { get; set; } = null!;

    /// <summary>
    /// Assigned only in OnUiError. The error bar goes away only when a later Raised event carries a
    /// null or empty message, even after its dismiss button calls UiErrors.Clear.
    /// </summary>
    private string? uiError;
    private string? uiNotice;
    /// <summary>
    /// Holds at most one pending timer, and each new notice replaces it.
    /// </summary>
    private System.Threading.Timer? _noticeTimer;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-stack");

        if (!string.IsNullOrEmpty(uiError))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "system-alert-bar critical");
            builder.AddAttribute(4, "role", "alert");
            builder.AddMarkupContent(5, "<i class=\"bi bi-exclamation-triangle-fill alert-icon\" aria-hidden=\"true\"></i>\r\n            ");
            builder.OpenElement(6, "div");
            builder.AddContent(7, uiError);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n            ");
            builder.OpenComponent<IconButton>(9);
            builder.AddComponentParameter(10, "Icon", "bi-x-lg");
            builder.AddComponentParameter(11, "Label", "Dismiss error");
            builder.AddComponentParameter(12, "CssClass", "alert-dismiss plain");
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UiErrors.Clear));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(uiNotice))
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "system-alert-bar success");
            builder.AddAttribute(16, "role", "status");
            builder.AddAttribute(17, "aria-live", "polite");
            builder.AddMarkupContent(18, "<i class=\"bi bi-check-circle-fill alert-icon\" aria-hidden=\"true\"></i>\r\n            ");
            builder.OpenElement(19, "div");
            builder.AddContent(20, uiNotice);
            builder.CloseElement();
            builder.AddMarkupContent(21, "\r\n            ");
            builder.OpenComponent<IconButton>(22);
            builder.AddComponentParameter(23, "Icon", "bi-x-lg");
            builder.AddComponentParameter(24, "Label", "Dismiss");
            builder.AddComponentParameter(25, "CssClass", "alert-dismiss plain");
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearNotice));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        UiErrors.Raised += OnUiError;
        UiErrors.Notified += OnUiNotice;
    }

    private void OnUiError(string message)
    {
        uiError = string.IsNullOrEmpty(message) ? null : message;
        InvokeAsync(StateHasChanged);
    }

    private void OnUiNotice(string message)
    {
        // Stored as given. An empty message still hides the bar because the render checks
        // IsNullOrEmpty.
        uiNotice = message;
        InvokeAsync(StateHasChanged);
        // The previous timer is disposed first so an older countdown cannot clear a newer notice
        // early. Each notice gets a full 4000 ms, and the timer fires once because the period is
        // Timeout.Infinite.
        _noticeTimer?.Dispose();
        _noticeTimer = new System.Threading.Timer(_ => ClearNotice(), null, 4000, Timeout.Infinite);
    }

    private void ClearNotice()
    {
        // Runs on a timer thread as well as from the button, so the re-render goes through
        // InvokeAsync.
        uiNotice = null;
        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        UiErrors.Raised -= OnUiError;
        UiErrors.Notified -= OnUiNotice;
        _noticeTimer?.Dispose();
    }
}
