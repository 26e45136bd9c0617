/*
 * Renders an editor for a zone control node. It shows a notice describing the arm or disarm JSON
 * the action posts, an integration URL input that is only checked for being blank, a sensor
 * picker, and an EditorApply control wired to Commit. The sensor list is loaded once in
 * OnInitializedAsync from the injected lookup service and passed to the IdSelect. Field changes
 * write into Node and then return Changed().
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class ZoneControlEditor : RuleNodeEditorBase<ZoneControlConfig>
{
    /// <summary>
    /// In the code shown, this only switches the word shown in the notice between "arm" and
    /// "disarm".
    /// </summary>
    [Parameter]
    public bool Arm { get; set; } = true;

    [Inject]
    private Cyrerix.Services.RuleEditorLookups Lookups { get; set; } = default!;

    /// <summary>
    /// Starts empty, so any render that happens before OnInitializedAsync finishes shows the picker
    /// with no sensors.
    /// </summary>
    private List<(int Id, string Name)> _sensors = new();
    /// <summary>
    /// Trims what the user typed and stores blank input as null, while the input always receives a
    /// string.
    /// </summary>
    private string Url
    {
        get => Node.Url ?? "";
        set => Node.Url = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Explanation of what the action sends
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert alert-warning py-2 px-3 mb-3");
        builder.AddAttribute(2, "role", "status");
        builder.AddAttribute(3, "style", "font-size:var(--fs-sm);");
        builder.AddMarkupContent(4, "<i class=\"bi bi-info-circle me-1\" aria-hidden=\"true\"></i>\r\n    Cyrerix does not talk to alarm panels directly. This action POSTs ");
        builder.OpenElement(5, "code");
        builder.AddContent(6, "{\"command\":\"");
        // The JSON is assembled from three content pieces, so only the command word changes with
        // Arm.
        builder.AddContent(7, Arm ? "arm" : "disarm");
        builder.AddContent(8, "\"}");
        builder.CloseElement();
        builder.AddMarkupContent(9, " to an integration URL you provide.\r\n");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n");

        // Integration URL
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mb-3");
        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "field-label");
        builder.AddAttribute(15, "for", Uid + "-url");
        builder.AddContent(16, "Integration URL");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "id", Uid + "-url");
        builder.AddAttribute(20, "type", "url");
        builder.AddAttribute(21, "class", "field-input");
        builder.AddAttribute(22, "disabled", ReadOnly);
        builder.AddAttribute(23, "placeholder", "https://integration.example.com/zones/3");
        // This uses the same blank test as the error branch below, so the invalid flag and the
        // error message appear together.
        builder.AddAttribute(24, "aria-invalid", string.IsNullOrWhiteSpace(Node.Url) ? "true" : null);
        builder.AddAttribute(25, "value", BindConverter.FormatValue(Url));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            Url = value!;
            return Changed();
        }, Url));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Only emptiness is checked here; the text does not validate the URL's scheme or form.
        if (string.IsNullOrWhiteSpace(Node.Url))
        {
            builder.AddMarkupContent(27, "<div class=\"field-error\" role=\"alert\">A URL is required; without it the action does nothing.</div>");
        }
        else
        {
            builder.AddMarkupContent(28, "<div class=\"field-help\">Same address rules as webhooks: public http/https only unless allowed in server settings.</div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n");

        // Related sensor
        builder.OpenComponent<IdSelect>(30);
        builder.AddComponentParameter(31, "Id", Uid + "-s");
        builder.AddComponentParameter(32, "Label", "Related sensor (for reference)");
        builder.AddComponentParameter(33, "Items", (IEnumerable<(int, string)>)_sensors);
        builder.AddComponentParameter(34, "AnyLabel", "None");
        builder.AddComponentParameter(35, "ReadOnly", ReadOnly);
        // A null SensorId is a valid value, shown with the "None" label given as AnyLabel.
        builder.AddComponentParameter(36, "Value", Node.SensorId);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int?>(this, v =>
        {
            Node.SensorId = v;
            return Changed();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(38, "\r\n");

        builder.OpenComponent<EditorApply>(39);
        builder.AddComponentParameter(40, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(41, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(42, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// <summary>
    /// Once this await completes, Blazor renders again, so the picker then gets the loaded items.
    /// Each sensor is reduced to an (Id, Name) pair.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var sensors = await Lookups.SensorsAsync();
        _sensors = sensors.Select(s => (s.Id, s.Name)).ToList();
    }
}
