/*
 * Renders the day picker for a day-of-week condition by passing Node.Days, the heading's id and
 * the ReadOnly flag to a DayPills child, followed by the EditorApply child. The editor never
 * assigns Days itself. It routes DayPills' OnChanged to Changed and EditorApply's OnApply to
 * Commit.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;

namespace Cyrerix.Components.Shared.RuleNodeEditors;

/// <summary>
///     Editor for the organisation-local day-of-week condition.
/// </summary>
public class DayOfWeekEditor : RuleNodeEditorBase<DayOfWeekCondition>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-3");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "field-label");
        // The heading is a span with an id rather than a label with a for attribute. The same id
        // is passed to DayPills as LabelId.
        builder.AddAttribute(4, "id", Uid + "-l");
        builder.AddContent(5, "Days ");
        builder.AddMarkupContent(6, "<span class=\"text-muted fw-normal\">(none = any day)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");
        builder.OpenComponent<DayPills>(8);
        builder.AddComponentParameter(9, "Days", Node.Days);
        builder.AddComponentParameter(10, "LabelId", Uid + "-l");
        builder.AddComponentParameter(11, "ReadOnly", ReadOnly);
        // Changed is passed as the callback with no argument, so DayPills only signals that
        // something changed and the editor reads no value back.
        builder.AddComponentParameter(12, "OnChanged", EventCallback.Factory.Create(this, new Func<Task>(Changed)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n");

        builder.OpenComponent<EditorApply>(14);
        builder.AddComponentParameter(15, "AutoCommit", AutoCommit);
        builder.AddComponentParameter(16, "ReadOnly", ReadOnly);
        builder.AddComponentParameter(17, "OnApply", EventCallback.Factory.Create(this, new Func<Task>(Commit)));
        builder.CloseComponent();
    }
}
