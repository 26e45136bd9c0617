using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The line under a camera image that switches its detection boxes on and off, with the
/// legend of what was detected ("2 people, 1 car").
/// </summary>
public class DetectionToggle : ComponentBase
{
    /// <summary>The detection legend shown beside the switch.</summary>
    [Parameter] public string Summary { get; set; } = "";

    /// <summary>Extra CSS classes for the row.</summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Whether the boxes are drawn.</summary>
    [Parameter] public bool Show { get; set; }

    [Parameter] public EventCallback<bool> ShowChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-items-center gap-2 " + Class);
        builder.OpenComponent<IconButton>(2);
        builder.AddComponentParameter(3, "Icon", "bi-bounding-box");
        builder.AddComponentParameter(4, "Label", Show ? "Hide detections" : "Show detections");
        builder.AddComponentParameter(5, "Pressed", (bool?)Show);
        builder.AddComponentParameter(6, "Active", Show);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowChanged.InvokeAsync(!Show)));
        builder.CloseComponent();
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "text-muted small");
        builder.AddContent(10, Summary);
        builder.CloseElement();
        builder.CloseElement();
    }
}
