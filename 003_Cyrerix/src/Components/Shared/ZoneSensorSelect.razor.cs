/*
 * Renders a select of sensor options below a leading None entry and reports the parsed Id through
 * ValueChanged for two-way binding. ShouldRender compares the current parameters with copies taken
 * at the previous check and skips re-rendering when none differ.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

// Shared picker for an optional sensor. Value is the picked Id; null leaves it unchosen.
// Stateless, so every host reads and writes the same Id shape. Error display stays owned
// by each host.
public partial class ZoneSensorSelect : ComponentBase
{
    [Parameter] public int? Value { get; set; }
    [Parameter] public EventCallback<int?> ValueChanged { get; set; }

    /// The choices offered besides "None".
    [Parameter, EditorRequired] public IReadOnlyList<NamedId> Options { get; set; } = Array.Empty<NamedId>();

    [Parameter] public string Id { get; set; }
    [Parameter] public string AriaLabel { get; set; }

    private int? _value;
    private IReadOnlyList<NamedId> _options;
    private string _id;
    private string _ariaLabel;
    private bool _first = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "aria-label", AriaLabel);
        builder.AddAttribute(3, "class", "field-input");
        builder.AddAttribute(4, "style", "padding:0.2rem 0.35rem; font-size:var(--fs-sm);");
        // A null Value becomes an empty string, which selects the None option.
        builder.AddAttribute(5, "value", Value?.ToString() ?? "");
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChanged));

        builder.OpenElement(7, "option");
        // The None option's value attribute is present but empty, so choosing it sends text that
        // does not parse as an int.
        builder.AddAttribute(8, "value");
        builder.AddMarkupContent(9, "— None —");
        builder.CloseElement();

        foreach (var option in Options)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", option.Id);
            builder.AddContent(12, option.Name);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override bool ShouldRender()
    {
        // Options is compared by reference, so a host must pass a new list instance for added or
        // removed sensors to appear.
        var changed = _first || _value != Value || !ReferenceEquals(_options, Options)
            || _id != Id || _ariaLabel != AriaLabel;
        _first = false;
        _value = Value;
        _options = Options;
        _id = Id;
        _ariaLabel = AriaLabel;
        return changed;
    }

    private Task OnChanged(ChangeEventArgs e)
    {
        // Text that fails to parse, including the None option's empty value, becomes null. Value
        // is set locally before the host is told, so the following ShouldRender sees the change
        // and renders.
        Value = int.TryParse(e.Value?.ToString(), out var id) ? id : null;
        return ValueChanged.InvokeAsync(Value);
    }
}
