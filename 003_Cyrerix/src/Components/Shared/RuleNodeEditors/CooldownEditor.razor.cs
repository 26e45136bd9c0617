/*
 * Edits a cooldown condition through one number input. It holds the minimum minutes that must pass
 * since the rule last fired and is written to Node.MinMinutes, then committed at once only when
 * AutoCommit is set, otherwise through the EditorApply button.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class CooldownEditor : RuleNodeEditorBase<CooldownCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "for", Uid + "-m");
        builder.AddContent(5, "Minimum minutes since the rule last fired");
        builder.CloseElement();
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "id", Uid + "-m");
        builder.AddAttribute(9, "class", "field-input");
        builder.AddAttribute(10, "type", "number");
        builder.AddAttribute(11, "inputmode", "numeric");
        // The min attribute only guides the browser control; the handler stores any integer the
        // binder parses.
        builder.AddAttribute(12, "min", "1");
        builder.AddAttribute(13, "disabled", ReadOnly);
        // This points screen readers at the help text below, whose id is built from the same Uid
        // plus "-h".
        builder.AddAttribute(14, "aria-describedby", Uid + "-h");
        // Invariant culture keeps the value in plain digits, the form that number inputs send and
        // expect, whatever the server culture.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(Node.MinMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.MinMinutes = value;
            await Changed();
        }, Node.MinMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        // The help is built as a real element rather than markup content, so it can carry the id
        // that aria-describedby names.
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "field-help");
        builder.AddAttribute(20, "id", Uid + "-h");
        builder.AddContent(21, "The rule only fires again after this quiet period. For notification throttling alone, use the rule's \"notify at most\" setting instead.");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<EditorApply>(23);
        builder.AddComponentParameter(24, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(25, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(26, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
