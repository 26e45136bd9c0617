/*
 * Renders a stat tile: a count with thousands separators, then a line comparing it with the
 * previous count and that count's label. The comparison has three cases. Both counts zero reads as
 * no change, a zero previous count reads as new, and otherwise a rounded percentage whose sign
 * picks the trend class and arrow icon.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A count-versus-the-window-before tile. The change is upward when the new
/// window has more, downward when it has less.
///
/// A change over 999% stops being read as a percentage and says 999%+.
/// </summary>
public class EventStatTile : ComponentBase
{
	[Parameter] public int Count { get; set; }
	[Parameter] public int Previous { get; set; }
	[Parameter, EditorRequired] public string Icon { get; set; } = "";
	[Parameter, EditorRequired] public string Label { get; set; } = "";
	[Parameter, EditorRequired] public string PreviousLabel { get; set; } = "";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", "event-stat");

		builder.OpenElement(2, "div");
		builder.AddAttribute(3, "class", "event-stat-label");
		builder.OpenElement(4, "i");
		builder.AddAttribute(5, "class", "bi " + Icon);
		builder.AddAttribute(6, "aria-hidden", "true");
		builder.CloseElement();
		builder.AddContent(7, Label);
		builder.CloseElement();

		builder.OpenElement(8, "div");
		builder.AddAttribute(9, "class", "stat-value");
		builder.AddContent(10, Count.ToString("N0"));
		builder.CloseElement();

		builder.OpenElement(11, "div");
		builder.AddAttribute(12, "class", "event-stat-compare");
		// Both counts being zero is tested first, so the Previous == 0 branch below only sees a
		// nonzero Count, and the percentage branch never divides by zero.
		if (Previous == 0 && Count == 0)
		{
			builder.AddMarkupContent(13, "<span class=\"delta delta-flat\"><i class=\"bi bi-dash\" aria-hidden=\"true\"></i>No change</span>");
		}
		else if (Previous == 0)
		{
			builder.AddMarkupContent(14, "<span class=\"delta delta-up\"><i class=\"bi bi-arrow-up-right\" aria-hidden=\"true\"></i>New</span>");
		}
		else
		{
			// Rounded away from zero: Count 201 against Previous 200 is 0.5%, which becomes 1 and
			// reads as up; Count 5 against 8 is -37.5%, which becomes -38.
			var change = (int)Math.Round((Count - Previous) * 100d / Previous, MidpointRounding.AwayFromZero);
			var trend = change > 0 ? "up" : change < 0 ? "down" : "flat";
			var arrow = change > 0 ? "bi-arrow-up-right" : change < 0 ? "bi-arrow-down-right" : "bi-dash";
			// Only rises are capped: Count 30 against Previous 2 is 1400% and shows as 999%+,
			// while a fall keeps its number and minus sign.
			var text = change > 999 ? "999%+" : $"{(change > 0 ? "+" : "")}{change:N0}%";
			builder.OpenElement(15, "span");
			builder.AddAttribute(16, "class", "delta delta-" + trend);
			builder.OpenElement(17, "i");
			builder.AddAttribute(18, "class", "bi " + arrow);
			builder.AddAttribute(19, "aria-hidden", "true");
			builder.CloseElement();
			builder.AddContent(20, text);
			builder.CloseElement();
		}
		builder.OpenElement(21, "span");
		builder.AddAttribute(22, "class", "text-muted");
		builder.AddContent(23, "vs ");
		builder.AddContent(24, Previous.ToString("N0"));
		builder.AddContent(25, " ");
		builder.AddContent(26, PreviousLabel);
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}
}
