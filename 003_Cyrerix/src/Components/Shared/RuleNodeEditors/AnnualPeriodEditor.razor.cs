/*
 * Edits a yearly date range kept on the node as four integers: a start month and day and an end
 * month and day. Months are picked from selects whose options are valued 1 to 12 and labelled with
 * invariant-culture month names. Days are typed into number inputs. Every control writes straight
 * to Node and then calls Changed, which commits at once only when AutoCommit is set; otherwise the
 * EditorApply button at the end commits. The two dates are stored as entered without being
 * ordered, so a period can wrap over the new year as the help text describes.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

public class AnnualPeriodEditor : RuleNodeEditorBase<AnnualPeriodCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The grid holds four columns that are 7 and 5 wide, so each month select and its day
        // input fill one twelve-column line: From on the first line and To on the second.
        builder.AddAttribute(1, "class", "row g-2 mb-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-7");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "field-label");
        builder.AddAttribute(6, "for", Uid + "-fm");
        builder.AddContent(7, "From month");
        builder.CloseElement();
        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "id", Uid + "-fm");
        builder.AddAttribute(11, "class", "field-input");
        builder.AddAttribute(12, "disabled", ReadOnly);
        // Month options render their values as the numbers 1 to 12, so formatting FromMonth the
        // same way selects the matching option; a value outside that range matches none.
        builder.AddAttribute(13, "value", BindConverter.FormatValue(Node.FromMonth));
        // The binder parses the option's text back to an int before it reaches the node.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.FromMonth = value;
            await Changed();
        }, Node.FromMonth));
        builder.SetUpdatesAttributeName("value");
        for (int month = 1; month <= 12; month++)
        {
            builder.OpenElement(15, "option");
            builder.AddAttribute(16, "value", month);
            builder.AddContent(17, MonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "col-5");
        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "class", "field-label");
        builder.AddAttribute(23, "for", Uid + "-fd");
        builder.AddContent(24, "Day");
        builder.CloseElement();
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "id", Uid + "-fd");
        builder.AddAttribute(28, "class", "field-input");
        builder.AddAttribute(29, "type", "number");
        builder.AddAttribute(30, "inputmode", "numeric");
        // The min and max attributes only guide the browser control; the handler itself stores any
        // integer the binder yields.
        builder.AddAttribute(31, "min", "1");
        builder.AddAttribute(32, "max", "31");
        builder.AddAttribute(33, "disabled", ReadOnly);
        // Invariant culture on both formatting and parsing keeps the number in the plain-digit
        // form that number inputs use, whatever the server's culture.
        builder.AddAttribute(34, "value", BindConverter.FormatValue(Node.FromDay, CultureInfo.InvariantCulture));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.FromDay = value;
            await Changed();
        }, Node.FromDay, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "col-7");
        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "field-label");
        builder.AddAttribute(41, "for", Uid + "-tm");
        builder.AddContent(42, "To month");
        builder.CloseElement();
        builder.OpenElement(44, "select");
        builder.AddAttribute(45, "id", Uid + "-tm");
        builder.AddAttribute(46, "class", "field-input");
        builder.AddAttribute(47, "disabled", ReadOnly);
        builder.AddAttribute(48, "value", BindConverter.FormatValue(Node.ToMonth));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.ToMonth = value;
            await Changed();
        }, Node.ToMonth));
        builder.SetUpdatesAttributeName("value");
        // This is the same twelve-month list as the From select, under its own sequence numbers.
        for (int month = 1; month <= 12; month++)
        {
            builder.OpenElement(50, "option");
            builder.AddAttribute(51, "value", month);
            builder.AddContent(52, MonthName(month));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col-5");
        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "field-label");
        builder.AddAttribute(58, "for", Uid + "-td");
        builder.AddContent(59, "Day");
        builder.CloseElement();
        builder.OpenElement(61, "input");
        builder.AddAttribute(62, "id", Uid + "-td");
        builder.AddAttribute(63, "class", "field-input");
        builder.AddAttribute(64, "type", "number");
        builder.AddAttribute(65, "inputmode", "numeric");
        builder.AddAttribute(66, "min", "1");
        builder.AddAttribute(67, "max", "31");
        builder.AddAttribute(68, "disabled", ReadOnly);
        builder.AddAttribute(69, "value", BindConverter.FormatValue(Node.ToDay, CultureInfo.InvariantCulture));
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, async (int value) =>
        {
            Node.ToDay = value;
            await Changed();
        }, Node.ToDay, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        // Example of a wrapping period: 24 December to 6 January is stored as FromMonth 12,
        // FromDay 24, ToMonth 1, ToDay 6.
        builder.AddMarkupContent(72, "<div class=\"field-help mb-3\">Repeats every year and may wrap the new year (e.g. 24 Dec – 6 Jan).</div>\r\n");

        builder.OpenComponent<EditorApply>(73);
        builder.AddComponentParameter(74, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(75, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(76, "OnApply", EventCallback.Factory.Create(this, Commit));
        builder.CloseComponent();
    }

    /// <summary>
    /// GetMonthName throws outside 1 to 13. The callers here only pass 1 to 12, which gives English
    /// names whatever the user's culture.
    /// </summary>
    private static string MonthName(int m) => CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m);
}
