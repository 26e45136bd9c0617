/*
 * Renders two native date inputs bound to the node's From and To, shows an alert below them when
 * the range is inverted, and ends with the EditorApply child. Each pick writes straight to the
 * node and awaits Changed. OnParametersSet fills unset dates before rendering, so neither input
 * starts from DateOnly's default value. Dates travel to and from the browser as yyyy-MM-dd in
 * invariant culture, which is the value format HTML date inputs use.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
///     Editor for the date-range condition. Gives from/to two native date
///     pickers.
/// </summary>
public class DateRangeEditor : RuleNodeEditorBase<DateRangeCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-2 mb-3");

        // From
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-6");
        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "field-label");
        builder.AddAttribute(6, "for", Uid + "-f");
        builder.AddContent(7, "From");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n        ");
        builder.OpenElement(9, "input");
        builder.AddAttribute(10, "type", "date");
        builder.AddAttribute(11, "id", Uid + "-f");
        builder.AddAttribute(12, "class", "field-input");
        builder.AddAttribute(13, "disabled", ReadOnly);
        // "yyyy-MM-dd" is the only value format an HTML date input accepts. Any other pattern here
        // would leave the picker empty.
        builder.AddAttribute(14, "value", BindConverter.FormatValue(Node.From, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the posted yyyy-MM-dd string back into a DateOnly before the node is
        // updated.
        builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, async (DateOnly value) =>
        {
            Node.From = value;
            await Changed();
        }, Node.From, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n    ");

        // To
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "col-6");
        builder.OpenElement(19, "label");
        builder.AddAttribute(20, "class", "field-label");
        builder.AddAttribute(21, "for", Uid + "-t");
        builder.AddContent(22, "To");
        builder.CloseElement();
        builder.AddMarkupContent(23, "\r\n        ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "type", "date");
        builder.AddAttribute(26, "id", Uid + "-t");
        builder.AddAttribute(27, "class", "field-input");
        builder.AddAttribute(28, "disabled", ReadOnly);
        builder.AddAttribute(29, "value", BindConverter.FormatValue(Node.To, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, async (DateOnly value) =>
        {
            Node.To = value;
            await Changed();
        }, Node.To, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // This check only displays an alert. The binders have already stored both dates, so an
        // inverted range, for example To one day before From, still reaches the node.
        if (Node.To < Node.From)
        {
            builder.AddMarkupContent(31, "<div class=\"field-error mb-3\" role=\"alert\">The end date is before the start date.</div>");
        }
        builder.AddMarkupContent(32, "<div class=\"field-help mb-3\">Both dates inclusive, in the organisation's time zone.</div>\r\n");

        // The apply wiring is identical in every editor, with AutoCommit and ReadOnly passed
        // through and OnApply calling Commit.
        builder.OpenComponent<EditorApply>(33);
        builder.AddComponentParameter(34, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(35, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(36, "OnApply", EventCallback.Factory.Create(this, new Func<Task>(Commit)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs each time the parent supplies parameters and before the render, so the inputs above
    /// never see the default date.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A brand-new node deserialises to default(DateOnly) — give the pair a
        // sensible default (today, both ends) so the inputs don't show a blank/
        // invalid date and the condition is satisfiable as soon as it's added.
        if (Node.From == default) Node.From = DateOnly.FromDateTime(DateTime.UtcNow);
        // To is checked after From has been filled, so a new node gets both ends on the current
        // UTC date. A To that is already set is kept even if From was just defaulted.
        if (Node.To == default) Node.To = Node.From;
    }
}
