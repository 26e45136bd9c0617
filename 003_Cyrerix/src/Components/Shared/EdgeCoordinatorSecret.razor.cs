/*
 * Shows a newly created edge token and secret as a ready-to-paste settings fragment with a copy
 * button, plus a once-only warning. The HttpRelay flag picks the relay or Zigbee gateway form of
 * the fragment and the help text under it. The same Snippet string is rendered and copied, so what
 * the user sees is exactly what reaches the clipboard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The one-time coordinator secret with the copyable edge settings. The token
/// names the gateway (public identity, list it); the secret is the password and
/// is shown exactly once at creation.
/// </summary>
public class EdgeCoordinatorSecret : ComponentBase
{
    [Parameter, EditorRequired] public string Token { get; set; } = null!;
    [Parameter, EditorRequired] public string Secret { get; set; } = null!;
    /// <summary>Render the snippet for the Http relay block rather than ZigbeeGateways.</summary>
    [Parameter] public bool HttpRelay { get; set; }

    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    private string Snippet => HttpRelay
        ? $"\"CyrerixEdge\": {{\r\n  \"CyrerixUrl\": \"{Nav.BaseUri.TrimEnd('/')}\",\r\n  \"HttpRelays\": [\r\n    {{ \"Token\": \"{Token}\", \"Secret\": \"{Secret}\" }}\r\n  ]\r\n}}"
        : $"\"CyrerixEdge\": {{\r\n  \"CyrerixUrl\": \"{Nav.BaseUri.TrimEnd('/')}\",\r\n  \"ZigbeeGateways\": [\r\n    {{ \"Token\": \"{Token}\", \"Secret\": \"{Secret}\", \"SerialPort\": \"/dev/ttyUSB0\" }}\r\n  ]\r\n}}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<div class=\"alert alert-warning py-2 px-3 mb-3\" role=\"status\" style=\"font-size:var(--fs-sm);\"><i class=\"bi bi-exclamation-triangle me-1\" aria-hidden=\"true\"></i>Copy it now: the secret is shown only once.</div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "mb-3");
        builder.AddMarkupContent(3, "<div class=\"field-label mb-1\">Edge settings <span class=\"text-muted fw-normal\">(appsettings.Production.json on the edge)</span></div>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex gap-1");
        builder.OpenElement(6, "pre");
        builder.AddAttribute(7, "class", "integration-code flex-grow-1 mb-0");
        builder.AddAttribute(8, "style", "white-space:pre-wrap;");
        // Added as text content, not markup, so the snippet is shown literally.
        builder.AddContent(9, Snippet);
        builder.CloseElement();
        builder.OpenComponent<IconButton>(11);
        builder.AddComponentParameter(12, "CssClass", "align-self-start");
        builder.AddComponentParameter(13, "Icon", "bi-clipboard");
        builder.AddComponentParameter(14, "Label", "Copy edge settings");
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyAsync));
        builder.CloseComponent();
        builder.CloseElement();
        // The help text follows the same flag as Snippet, so the notes match the block shown.
        if (HttpRelay)
        {
            builder.AddMarkupContent(16, "<div class=\"field-help\">The edge makes the HTTP calls of this relay's outputs on its own network. It only reaches addresses on the local network (never loopback or link-local). To limit it further, add <code>\"AllowedHosts\": [\"192.168.1.50\"]</code> next to the secret.</div>");
        }
        else
        {
            builder.AddMarkupContent(17, "<div class=\"field-help\">Set SerialPort to the dongle on the edge, e.g. COM4 or /dev/serial/by-id/usb-…; on Linux the edge's service user must be in the dialout group.</div>");
        }
        builder.CloseElement();
    }

    private async Task CopyAsync()
    {
        try
        {
            // Calls the browser clipboard API through JS interop. It can fail, for example when
            // clipboard access is denied.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Snippet);
            UiErrors.Notify("Edge settings copied");
        }
        catch (JSException ex)
        {
            // Only JSException is caught; the failure is reported under this key instead of being
            // shown as a success.
            UiErrors.Report(ex, "EdgeCoordinatorSecret.Copy");
        }
    }
}
