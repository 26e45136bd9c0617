/*
 * Renders a labelled select of id/name pairs with a leading option for no choice, and reports the
 * picked id as a nullable int through ValueChanged, so a parent can bind Value two-way. Help text
 * is rendered under the select only when it is non-empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class IdSelect : ComponentBase
{
    [Parameter, EditorRequired] public string Id { get; set; } = "";
    [Parameter, EditorRequired] public string Label { get; set; } = "";
    [Parameter] public IEnumerable<(int Id, string Name)> Items { get; set; } = [];
    [Parameter] public string AnyLabel { get; set; } = "Any";
    [Parameter] public int? Value { get; set; }
    [Parameter] public EventCallback<int?> ValueChanged { get; set; }
    [Parameter] public string? Help { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// Parses the chosen option's value: "7" gives 7, while the empty value of the leading option
    /// fails to parse and gives null. Value is set locally before the parent is notified.
    /// </summary>
    private Task Select(ChangeEventArgs e)
    {
        var s = e.Value?.ToString();
        Value = int.TryParse(s, out var id) ? id : null;
        return ValueChanged.InvokeAsync(Value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Id);
        builder.AddContent(5, Label);
        builder.CloseElement();
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "id", Id);
        builder.AddAttribute(8, "class", "field-input");
        builder.AddAttribute(9, "disabled", ReadOnly);
        // Null becomes the empty string, which matches the leading option.
        builder.AddAttribute(10, "value", Value?.ToString() ?? "");
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Select));
        builder.OpenElement(12, "option");
        // A valueless attribute, so this option's value is empty and Select maps it to null.
        builder.AddAttribute(13, "value");
        builder.AddContent(14, AnyLabel);
        builder.CloseElement();
        foreach (var (id, name) in Items)
        {
            builder.OpenElement(15, "option");
            // Every loop pass reuses the same sequence numbers; with no keys, the renderer matches
            // repeated options by their position.
            builder.AddAttribute(16, "value", id);
            builder.AddContent(17, name);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Help))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "field-help");
            builder.AddContent(20, Help);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
