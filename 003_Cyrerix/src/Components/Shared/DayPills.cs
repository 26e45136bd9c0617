using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Seven toggle pills, Monday to Sunday, for picking days of the week. The list handed in is
/// edited in place (a day is added or removed), and <see cref="OnChanged"/> is raised after each
/// change.
/// </summary>
public class DayPills : ComponentBase
{
    [Parameter] [EditorRequired] public List<DayOfWeek> Days { get; set; } = [];

    /// <summary>Id of the element that names the group.</summary>
    [Parameter] public string? LabelId { get; set; }

    [Parameter] public bool ReadOnly { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    private static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    private Task Toggle(DayOfWeek day)
    {
        if (!Days.Remove(day)) Days.Add(day);
        return OnChanged.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-wrap gap-1");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-labelledby", LabelId);
        foreach (var day in Week)
        {
            var on = Days.Contains(day);
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "btn-filter " + (on ? "active" : ""));
            builder.AddAttribute(7, "aria-pressed", on ? "true" : "false");
            builder.AddAttribute(8, "aria-label", day.ToString());
            builder.AddAttribute(9, "disabled", ReadOnly);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Toggle(day)));
            builder.AddContent(11, day.ToString()[..3]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
