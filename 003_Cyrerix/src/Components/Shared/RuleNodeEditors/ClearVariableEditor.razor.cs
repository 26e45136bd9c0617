/*
 * Edits a clear-variable action through one text input for the variable name. The name is written
 * to Node.Key on change and committed then only when AutoCommit is set; otherwise the EditorApply
 * button commits it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class ClearVariableEditor : RuleNodeEditorBase<ClearVariableConfig>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-k");
        builder.AddContent(5, "Variable name");
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", Uid + "-k");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "disabled", ReadOnly);
        builder.AddAttribute(11, "placeholder", "e.g. armed");
        builder.AddAttribute(12, "autocomplete", "off");
        // A null value drops the attribute, so aria-invalid appears only while the name is empty
        // or whitespace. This is the same test that shows the error below.
        builder.AddAttribute(13, "aria-invalid", string.IsNullOrWhiteSpace(Node.Key) ? "true" : null);
        builder.AddAttribute(14, "value", BindConverter.FormatValue(Node.Key));
        // onchange fires when the input loses focus or the user confirms, not on each keystroke.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            Node.Key = value;
            await Changed();
        }, Node.Key));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // Whitespace-only names count as missing here, though the handler stores the text exactly
        // as typed, without trimming.
        if (string.IsNullOrWhiteSpace(Node.Key))
        {
            builder.AddMarkupContent(16, "<div class=\"field-error\" role=\"alert\">A variable name is required.</div>");
        }
        builder.AddMarkupContent(17, "<div class=\"field-help\">Deletes the variable; conditions testing it become false.</div>");
        builder.CloseElement();

        builder.OpenComponent<EditorApply>(19);
        builder.AddComponentParameter(20, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(21, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(22, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
