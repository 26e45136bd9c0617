/*
 * Renders a two-column form for a count condition on a rule's own firings: a comparison operator
 * chosen from every ComparisonOperator member, and a whole-number count. Both inputs bind directly
 * to Node with typed binders, so each change updates the node and then awaits Changed. The
 * EditorApply child at the end calls Commit when it raises OnApply.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
///     Editor for the rule-local "fired today" condition: a count comparison
///     scoped to firings of THIS rule since local midnight.
/// </summary>
public class DailyFireCountEditor : RuleNodeEditorBase<DailyFireCountCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-2 mb-3");

        // Operator
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-6");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "field-label");
        builder.AddAttribute(6, "for", Uid + "-op");
        builder.AddContent(7, "Fired today");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "id", Uid + "-op");
        builder.AddAttribute(11, "class", "field-input");
        builder.AddAttribute(12, "disabled", ReadOnly);
        // The binder works on ComparisonOperator itself, so no string-typed wrapper property is
        // needed, unlike the selects in CreateIncidentEditor.
        builder.AddAttribute(13, "value", BindConverter.FormatValue(Node.Operator, (CultureInfo?)null));
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, async (ComparisonOperator value) =>
        {
            Node.Operator = value;
            await Changed();
        }, Node.Operator, (CultureInfo?)null));
        builder.SetUpdatesAttributeName("value");
        // Every operator member is offered, and there is no empty option, so the node always holds
        // a concrete operator.
        foreach (var op in Enum.GetValues<ComparisonOperator>())
        {
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", op);
            // Each option shows op.Symbol() as its text, while its value is the enum member, which
            // the binder parses back into ComparisonOperator.
            builder.AddContent(17, op.Symbol());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n    ");

        // Count
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "col-6");
        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "field-label");
        builder.AddAttribute(23, "for", Uid + "-c");
        builder.AddContent(24, "Times");
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n        ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", Uid + "-c");
        builder.AddAttribute(28, "class", "field-input");
        builder.AddAttribute(29, "type", "number");
        builder.AddAttribute(30, "inputmode", "numeric");
        // min="0" only guides the browser control. The binder writes whatever integer parses, so
        // Node.Count is not range-checked here.
        builder.AddAttribute(31, "min", "0");
        builder.AddAttribute(32, "disabled", ReadOnly);
        // Invariant culture makes the number format and parse the same way whatever the user's
        // locale is.
        builder.AddAttribute(33, "value", BindConverter.FormatValue(Node.Count, CultureInfo.InvariantCulture));
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.Count = value;
            await Changed();
        }, Node.Count, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n");
        // Markup content is inserted as raw HTML, so the "<" in the example has to be written as
        // an entity.
        builder.AddMarkupContent(36, "<div class=\"field-help mb-3\">\"Today\" is in the organisation's time zone. \"&lt; 3\" limits the rule to three firings a day.</div>\r\n");

        // Same apply wiring as the other editors: edits above go through Changed, and Commit runs
        // only through OnApply.
        builder.OpenComponent<EditorApply>(37);
        builder.AddComponentParameter(38, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(39, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(40, "OnApply", EventCallback.Factory.Create(this, new Func<Task>(Commit)));
        builder.CloseComponent();
    }
}
