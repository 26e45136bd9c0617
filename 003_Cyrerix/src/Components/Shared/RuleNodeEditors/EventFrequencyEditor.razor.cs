/*
 * Edits a frequency condition made of three parts: which sensor kinds to count, a time window in
 * minutes, and a comparison of the event count against a number. The kind filters are delegated to
 * SensorKindPicker, which is handed the node's Categories, Types and Natures and reports edits
 * through Changed. The window, operator and count are bound directly to Node, and each change also
 * calls Changed. When Apply is shown, it commits through the base Commit.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class EventFrequencyEditor : RuleNodeEditorBase<EventFrequencyCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The picker is handed the node's three collections and ReadOnly; this editor only relays
        // the picker's change notification.
        builder.OpenComponent<SensorKindPicker>(0);
        builder.AddComponentParameter(1, "Categories", Node.Categories);
        builder.AddComponentParameter(2, "Types", Node.Types);
        builder.AddComponentParameter(3, "Natures", Node.Natures);
        // EventCallback.Factory.Create ties the callback to this component, so the picker's
        // notification runs Changed on this editor.
        builder.AddComponentParameter(4, "OnChanged", EventCallback.Factory.Create(this, Changed));
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n");

        // Time window
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mb-3");
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "field-label");
        builder.AddAttribute(11, "for", Uid + "-w");
        builder.AddContent(12, "Within the last (minutes)");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n    ");
        builder.OpenElement(14, "input");
        builder.AddAttribute(15, "id", Uid + "-w");
        builder.AddAttribute(16, "class", "field-input");
        builder.AddAttribute(17, "type", "number");
        builder.AddAttribute(18, "inputmode", "numeric");
        // min is only a browser hint; the binder assigns whatever integer it receives to
        // WithinMinutes without a range check.
        builder.AddAttribute(19, "min", "1");
        builder.AddAttribute(20, "disabled", ReadOnly);
        // Invariant culture keeps the number in the plain digit form that a number input accepts,
        // whatever the user's locale; the binder below parses with the same culture.
        builder.AddAttribute(21, "value", BindConverter.FormatValue(Node.WithinMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
        {
            Node.WithinMinutes = value;
            return Changed();
        }, Node.WithinMinutes, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n");

        // Operator and count
        builder.OpenElement(24, "div");
        // The operator and the value sit side by side in two half-width columns, reading as Count
        // is [operator] [value].
        builder.AddAttribute(25, "class", "row g-2 mb-3");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-6");
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "field-label");
        builder.AddAttribute(30, "for", Uid + "-op");
        builder.AddContent(31, "Count is");
        builder.CloseElement();
        builder.AddMarkupContent(32, "\r\n        ");
        builder.OpenElement(33, "select");
        builder.AddAttribute(34, "id", Uid + "-op");
        builder.AddAttribute(35, "class", "field-input");
        builder.AddAttribute(36, "disabled", ReadOnly);
        // The option values below are the enum members themselves, so the bound value and the
        // option values use the same text, and the binder parses the chosen one back into a
        // ComparisonOperator.
        builder.AddAttribute(37, "value", BindConverter.FormatValue(Node.Operator));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (ComparisonOperator value) =>
        {
            Node.Operator = value;
            return Changed();
        }, Node.Operator));
        builder.SetUpdatesAttributeName("value");
        // Every operator is offered, labelled by its Symbol() text, while the underlying option
        // value stays the member itself.
        foreach (var op in Enum.GetValues<ComparisonOperator>())
        {
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", op);
            builder.AddContent(41, op.Symbol());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n    ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "col-6");
        builder.OpenElement(45, "label");
        builder.AddAttribute(46, "class", "field-label");
        builder.AddAttribute(47, "for", Uid + "-c");
        builder.AddContent(48, "Value");
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n        ");
        builder.OpenElement(50, "input");
        builder.AddAttribute(51, "id", Uid + "-c");
        builder.AddAttribute(52, "class", "field-input");
        builder.AddAttribute(53, "type", "number");
        builder.AddAttribute(54, "inputmode", "numeric");
        // Zero is allowed here, unlike the one-minute floor on the window, and again the setter
        // does not check the range.
        builder.AddAttribute(55, "min", "0");
        builder.AddAttribute(56, "disabled", ReadOnly);
        builder.AddAttribute(57, "value", BindConverter.FormatValue(Node.Count, CultureInfo.InvariantCulture));
        builder.AddAttribute(58, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
        {
            Node.Count = value;
            return Changed();
        }, Node.Count, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n");

        builder.OpenComponent<EditorApply>(60);
        builder.AddComponentParameter(61, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(62, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(63, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
