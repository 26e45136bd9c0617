/*
 * Edits a history condition node: which sensor kinds to look for, how many minutes back to search,
 * and whether the event must be absent from that window. The kind filters go to SensorKindPicker
 * as the node's own Categories, Types and Natures, and the picker reports edits through Changed.
 * The minutes input and the checkbox write their values into Node before awaiting Changed. Commit
 * is passed only to EditorApply as OnApply.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class HistoryEditor : RuleNodeEditorBase<HistoryCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SensorKindPicker>(0);
        builder.AddComponentParameter(1, "Categories", Node.Categories);
        builder.AddComponentParameter(2, "Types", Node.Types);
        builder.AddComponentParameter(3, "Natures", Node.Natures);
        builder.AddComponentParameter(4, "OnChanged", EventCallback.Factory.Create(this, Changed));
        builder.AddComponentParameter(5, "ReadOnly", ReadOnly);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3");
        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "field-label");
        builder.AddAttribute(10, "for", Uid + "-w");
        builder.AddContent(11, "Within the last (minutes)");
        builder.CloseElement();
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "id", Uid + "-w");
        builder.AddAttribute(14, "class", "field-input");
        builder.AddAttribute(15, "type", "number");
        builder.AddAttribute(16, "inputmode", "numeric");
        // min is a browser-side constraint; the int binder below passes whatever integer it parses
        // into WithinMinutes.
        builder.AddAttribute(17, "min", "1");
        builder.AddAttribute(18, "disabled", ReadOnly);
        // Formatting here and parsing in the binder both use the invariant culture, so the number
        // round-trips the same way whatever the current culture is.
        builder.AddAttribute(19, "value", BindConverter.FormatValue(Node.WithinMinutes, CultureInfo.InvariantCulture));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.WithinMinutes = value;
            await Changed();
        }, Node.WithinMinutes, CultureInfo.InvariantCulture));
        // Marks value as updated by the onchange binder, which matches what @bind generates for an
        // input.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "d-flex align-items-center gap-2 mb-3");
        builder.OpenElement(23, "input");
        builder.AddAttribute(24, "type", "checkbox");
        builder.AddAttribute(25, "id", Uid + "-abs");
        builder.AddAttribute(26, "disabled", ReadOnly);
        builder.AddAttribute(27, "style", "accent-color:var(--accent);");
        // The binder receives the checkbox state as a bool, so the attribute it pairs with, and
        // the one named in SetUpdatesAttributeName below, is checked rather than value.
        builder.AddAttribute(28, "checked", Node.MustBeAbsent);
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, async (bool value) =>
        {
            Node.MustBeAbsent = value;
            await Changed();
        }, Node.MustBeAbsent));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(30, "label");
        builder.AddAttribute(31, "for", Uid + "-abs");
        builder.AddAttribute(32, "class", "field-label mb-0");
        builder.AddAttribute(33, "style", "cursor:pointer;");
        builder.AddContent(34, "Must be absent (no such event in the window)");
        builder.CloseElement();
        builder.CloseElement();

        // Static markup with its own sequence number, rendered on every pass regardless of the
        // selected kinds or the absent flag.
        builder.AddMarkupContent(35,
            "<div class=\"field-help mb-3\">For sensor events the check is limited to the triggering sensor.</div>");

        builder.OpenComponent<EditorApply>(36);
        builder.AddComponentParameter(37, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(38, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(39, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
