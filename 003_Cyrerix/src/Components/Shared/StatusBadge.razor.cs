using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cyrerix.Components.Shared;

/// <summary>
/// A coloured pill (polarity class + icon + label) for incident, sensor, person, API key,
/// schedule and armed status — one of these, set explicitly on its typed parameter (at
/// most one per usage). When several are provided the first non-null wins, in the order
/// Incident → Sensor → Person → ApiKey → ScheduleActive → Armed; with none, "Unknown".
/// </summary>
public class StatusBadge : ComponentBase
{
	[Parameter] public global::Cyrerix.Models.IncidentStatus? Incident { get; set; }
	[Parameter] public global::Cyrerix.Models.SensorStatus? Sensor { get; set; }
	[Parameter] public global::Cyrerix.Models.PersonStatus? Person { get; set; }
	[Parameter] public global::Cyrerix.Models.ApiKeyStatus? ApiKey { get; set; }
	[Parameter] public bool? ScheduleActive { get; set; }
	[Parameter] public bool? Armed { get; set; }
	[Parameter] public string? Label { get; set; }
	[Parameter] public string? Title { get; set; }
	[Parameter] public string? CssClass { get; set; }
	[Parameter] public bool ShowIcon { get; set; } = true;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// The first non-null status wins in this order. A supplied Label replaces only the text;
		// the class and icon still come from the status.
		var (cls, icon, text) =
			Incident is { } incident ? global::Cyrerix.Models.DisplayHelpers.IncidentStatusBadge(incident)
			: Sensor is { } sensor ? global::Cyrerix.Models.DisplayHelpers.SensorStatusBadgeParts(sensor)
			: Person is { } person ? global::Cyrerix.Models.DisplayHelpers.PersonStatusBadgeParts(person)
			: ApiKey is { } apiKey ? global::Cyrerix.Models.DisplayHelpers.ApiKeyStatusBadgeParts(apiKey)
			: ScheduleActive is { } scheduleActive ? global::Cyrerix.Models.DisplayHelpers.ScheduleStatusBadgeParts(scheduleActive)
			: Armed is { } armed ? global::Cyrerix.Models.DisplayHelpers.ArmedStatusBadgeParts(armed)
			: ("st-unknown", "bi-question-circle", "Unknown");

		__builder.OpenElement(0, "span");
		// A null CssClass concatenates as empty, leaving a trailing space, which is harmless.
		__builder.AddAttribute(1, "class", "status-badge " + cls + " " + CssClass);
		__builder.AddAttribute(2, "title", Title);
		// Sequence 6 stays fixed whether or not the icon is emitted, so the diff keeps the label
		// matched.
		if (ShowIcon)
		{
			__builder.OpenElement(3, "i");
			__builder.AddAttribute(4, "class", "bi " + icon);
			__builder.AddAttribute(5, "aria-hidden", "true");
			__builder.CloseElement();
		}
		__builder.AddContent(6, Label ?? text);
		__builder.CloseElement();
	}
}
