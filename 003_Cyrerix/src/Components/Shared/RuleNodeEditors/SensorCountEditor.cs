/*
 * Edits a sensor-count condition with four controls: category toggle buttons, a state select, an
 * operator select and a numeric value input. Together they describe which sensors to count and
 * what to compare the count against. The select and input handlers write the parsed value into
 * Node and then return the inherited Changed() task. Category buttons instead pass Node.Categories
 * and the category to the inherited Toggle. ReadOnly disables every control, and the trailing
 * EditorApply receives AutoCommit, ReadOnly and Commit.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class SensorCountEditor : RuleNodeEditorBase<SensorCountCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "field-label");
        builder.AddAttribute(4, "id", Uid + "-cats");
        builder.AddContent(5, "Categories ");
        builder.AddMarkupContent(6, "<span class=\"text-muted fw-normal\">(none = all sensors)</span>");
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex flex-wrap gap-1 mt-1");
        builder.AddAttribute(10, "role", "group");
        // Points the button group at the span's id so assistive technology announces the group by
        // its "Categories" label.
        builder.AddAttribute(11, "aria-labelledby", Uid + "-cats");
        foreach (var cat in SensorMeta.AllCategories)
        {
            // Recomputed from Node.Categories on every render, so the active class and
            // aria-pressed always mirror the list rather than any state held by the button.
            var selected = Node.Categories.Contains(cat);
            // Sequence numbers 12–18 repeat on each loop pass; Blazor's diff pairs the repeated
            // frames by position, so the button order follows SensorMeta.AllCategories.
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-filter btn-filter-check " + (selected ? "active" : ""));
            builder.AddAttribute(15, "aria-pressed", selected ? "true" : "false");
            builder.AddAttribute(16, "disabled", ReadOnly);
            // foreach gives each iteration its own cat variable, so every button's lambda toggles
            // its own category.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(Node.Categories, cat)));
            builder.AddContent(18, SensorMeta.GetCategoryName(cat));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-3");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "field-label");
        builder.AddAttribute(24, "for", Uid + "-st");
        builder.AddContent(25, "In state");
        builder.CloseElement();
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "id", Uid + "-st");
        builder.AddAttribute(29, "class", "field-input");
        builder.AddAttribute(30, "disabled", ReadOnly);
        // The select's value is Node.State as text, and the options come from SensorStates.All, so
        // a State outside that set has no matching option to display.
        builder.AddAttribute(31, "value", BindConverter.FormatValue(Node.State));
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value =>
        {
            Node.State = value;
            return Changed();
        }, Node.State));
        // Marks "value" as the attribute the onchange binder updates, so the renderer keeps the
        // DOM value and the render tree in step after a user choice.
        builder.SetUpdatesAttributeName("value");
        foreach (var state in SensorStates.All)
        {
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", state);
            builder.AddContent(35, SensorStates.Label(state));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "row g-2 mb-3");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "col-6");
        builder.OpenElement(41, "label");
        builder.AddAttribute(42, "class", "field-label");
        builder.AddAttribute(43, "for", Uid + "-op");
        builder.AddContent(44, "Count is");
        builder.CloseElement();
        builder.OpenElement(46, "select");
        builder.AddAttribute(47, "id", Uid + "-op");
        builder.AddAttribute(48, "class", "field-input");
        builder.AddAttribute(49, "disabled", ReadOnly);
        builder.AddAttribute(50, "value", BindConverter.FormatValue(Node.Operator));
        // The binder parses the chosen option's value string back into ComparisonOperator; the
        // options are written from the enum values themselves, so each one round-trips to the same
        // member.
        builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder<ComparisonOperator>(this, value =>
        {
            Node.Operator = value;
            return Changed();
        }, Node.Operator));
        builder.SetUpdatesAttributeName("value");
        // Every member of the enum becomes an option whose visible text is its Symbol().
        foreach (var op in Enum.GetValues<ComparisonOperator>())
        {
            builder.OpenElement(52, "option");
            builder.AddAttribute(53, "value", op);
            builder.AddContent(54, op.Symbol());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "col-6");
        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "field-label");
        builder.AddAttribute(60, "for", Uid + "-v");
        builder.AddContent(61, "Value");
        builder.CloseElement();
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "id", Uid + "-v");
        builder.AddAttribute(65, "class", "field-input");
        builder.AddAttribute(66, "type", "number");
        builder.AddAttribute(67, "inputmode", "numeric");
        builder.AddAttribute(68, "min", "0");
        builder.AddAttribute(69, "disabled", ReadOnly);
        // Invariant culture is used both to format and to parse, keeping the number in the plain
        // digit form a type="number" input exchanges regardless of the server's culture.
        builder.AddAttribute(70, "value", BindConverter.FormatValue(Node.Value, CultureInfo.InvariantCulture));
        // The typed text is parsed to int with invariant culture before the callback runs; for
        // example, "12" becomes 12, is stored in Node.Value, and Changed() follows.
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, (int value) =>
        {
            Node.Value = value;
            return Changed();
        }, Node.Value, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Placed after the fields so the apply control renders at the bottom of the editor.
        builder.OpenComponent<EditorApply>(73);
        builder.AddComponentParameter(74, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(75, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(76, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }
}
