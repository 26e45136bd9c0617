using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The chevron link at the end of a list row that opens the row's details page. The row itself
/// is usually clickable too; this link gives keyboard and screen-reader users a real link with
/// an accessible label ("View sensor Door").
/// </summary>
public class DetailsLink : ComponentBase
{
    [Parameter] [EditorRequired] public string Href { get; set; } = "";
    [Parameter] [EditorRequired] public string Label { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The click stops here, so the row's own navigation handler doesn't run a second time.
        builder.OpenComponent<IconButton>(0);
        builder.AddComponentParameter(1, "Icon", "bi-chevron-right");
        builder.AddComponentParameter(2, "Label", Label);
        builder.AddComponentParameter(3, "Href", Href);
        builder.AddComponentParameter(4, "Plain", true);
        builder.AddComponentParameter(5, "StopPropagation", true);
        builder.CloseComponent();
    }
}
