using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Cyrerix.Components.Shared;

/// <summary>
/// Single-line ellipsis for a variable-length display name — a link cell in a compact
/// table (Devices, Incidents), or bare text in a card header (the details pages).
/// <c>Href</c> null or empty means not a link.
/// </summary>
public class TruncatedName : ComponentBase
{
	[Parameter] [EditorRequired] public string Text { get; set; } = "";
	[Parameter] public string? Href { get; set; }
	[Parameter] public string? Class { get; set; }

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// An empty Href is treated as no link, not as a link to the current page.
		if (string.IsNullOrEmpty(Href))
		{
			__builder.OpenElement(0, "span");
			__builder.AddAttribute(1, "class", "name-truncate " + Class);
			// The full text goes in the title so the part the ellipsis hides can still be read on
			// hover.
			__builder.AddAttribute(2, "title", Text);
			__builder.AddContent(3, Text);
			__builder.CloseElement();
			return;
		}

		// The anchor uses its own sequence numbers, so switching between link and span is diffed
		// as a distinct element.
		__builder.OpenElement(4, "a");
		__builder.AddAttribute(5, "href", Href);
		__builder.AddAttribute(6, "class", "name-truncate " + Class);
		__builder.AddAttribute(7, "title", Text);
		// Stops the click from also triggering an enclosing clickable row; navigation still
		// follows the href.
		__builder.AddEventStopPropagationAttribute(8, "onclick", true);
		__builder.AddContent(9, Text);
		__builder.CloseElement();
	}
}
