using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

/// <summary>
/// The 24 single-hour bars of "Images per hour" for one device. Hours whose images
/// include detected objects carry a dot, with a halo, in the colour of the hour's top
/// detection group. Clicking an hour (<see cref="OpenHour"/>) replaces the bars with
/// that hour's own snapshots, one tick each, which open their snapshot when a handler
/// is registered; the back button returns to the 24 hours.
/// </summary>
/// <remarks>
/// Drawn as one SVG per device. The <c>snapshots_hourly</c> counts are placed into the
/// 24 displayed hours by their distance from the current UTC hour. Every interactive
/// bar or tick is a <c>role=button</c> with <c>tabindex</c> and an Enter/Space handler,
/// and every time shown reads in <see cref="Clock"/>.
/// </remarks>
public class SnapshotBars : ComponentBase
{
	private const int W = 288;      // viewBox width — 12 units per hour of the 24
	private const int H = 56;       // viewBox height
	private const int HoursShown = 24;

	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

	[Inject] private TenantClock Clock { get; set; } = null!;

	/// <summary>Used in the bars' accessible label.</summary>
	[Parameter] public string Name { get; set; } = "";

	/// <summary>Per-UTC-hour counts of ALL snapshots over the last 24 hours (the <c>snapshots_hourly</c> buckets). Null or empty = no images.</summary>
	[Parameter] public IReadOnlyList<HourCount>? Hours { get; set; }

	/// <summary>
	/// Loads an hour's own snapshots — each tick's time and the detections of that one
	/// moment's image. Null makes the hours non-interactive; an
	/// <see cref="InvalidOperationException"/> or <see cref="TimeoutException"/> shows the
	/// zoom as failed to load.
	/// </summary>
	[Parameter] public Func<DateTime, Task<List<SnapshotTick>>>? LoadSnapshots { get; set; }

	/// <summary>
	/// Opens one tick's own snapshot (its image id). Without a delegate the ticks of the
	/// zoom are not interactive.
	/// </summary>
	[Parameter] public EventCallback<int> OnOpenSnapshot { get; set; }

	private DateTime? _zoomHour;          // the hour open in the zoom, or null for the 24-hour view
	private List<SnapshotTick>? _zoomTicks;  // null while its snapshots load
	private bool _zoomFailed;
	private int _zoomLoad;                // counts hour openings; only the latest one's load is kept

	// Re-render suppression: when the parameters are set again with equal values there
	// is nothing to change. The zoom is private state and keeps the hour open across that.
	private string _name = "";
	private IReadOnlyList<HourCount>? _hours;
	private bool _canOpenHours, _canOpenPictures;
	private bool _parametersSeen, _skipRender;

	protected override void BuildRenderTree(RenderTreeBuilder __builder) => __builder.AddContent(0, RenderBars());

	protected override void OnParametersSet()
	{
		// Skip only when every input is unchanged; Hours is compared by reference, so a new list
		// with equal counts still re-renders. The first set never skips, because _parametersSeen
		// starts false.
		_skipRender = _parametersSeen
			&& _name == Name
			&& ReferenceEquals(_hours, Hours)
			&& _canOpenHours == (LoadSnapshots is not null)
			&& _canOpenPictures == OnOpenSnapshot.HasDelegate;
		_parametersSeen = true;

		_name = Name;
		_hours = Hours;
		_canOpenHours = LoadSnapshots is not null;
		_canOpenPictures = OnOpenSnapshot.HasDelegate;
	}

	protected override bool ShouldRender()
	{
		if (!_skipRender)
			return true;

		// Consume the mark exactly once: only the render that follows the unchanged
		// parameters is skipped.
		_skipRender = false;
		return false;
	}

	protected override void OnAfterRender(bool firstRender)
	{
		// Any mark still unconsumed after a render is stale.
		_skipRender = false;
	}

	private static string N(double v) => v.ToString("0.#", Inv);

	private string Local(DateTime utc, string format) => Clock.ToLocal(utc).ToString(format, Inv);

	// HTML-escaping for the strings emitted through MarkupString below.
	private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

	// The axis row under a chart.
	private static MarkupString Axis(string left, string mid, string right) => new(
		$"<div class='hist-axis'><span>{Esc(left)}</span><span>{Esc(mid)}</span><span>{Esc(right)}</span></div>");

	private static MarkupString NoData(string text) => new(
		"<div class='hist-empty'>" + Esc(text) + "</div>");

	private static string Images(int n) => n.ToString(Inv) + " image" + (n == 1 ? "" : "s");

	// The group class of an hour's dot; "det-other" when the hour has no top group.
	private static string GroupClassOf(DetectionGroup? group) => group is null ? "det-other" : DetectionDisplay.GroupClass(group.Value);

	// The group class of a tick: that of its highest-ranked label.
	private static string GroupClassOf(IReadOnlyList<string> labels) =>
		DetectionDisplay.GroupClass(labels.OrderBy(DetectionDisplay.Rank).First());

	/// <summary>
	/// Resets the zoom before loading so the "Loading…" state shows. The loader's exceptions other
	/// than InvalidOperationException or TimeoutException propagate to the caller. Without a loader
	/// the hour opens with an empty list.
	/// </summary>
	internal async Task OpenHour(DateTime hour)
	{
		_zoomHour = hour;
		_zoomTicks = null;
		_zoomFailed = false;
		var load = ++_zoomLoad;

		if (LoadSnapshots is null)
		{
			_zoomTicks = new List<SnapshotTick>();
			return;
		}

		try
		{
			var ticks = await LoadSnapshots(hour);
			if (load == _zoomLoad)
				_zoomTicks = ticks;
		}
		catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
		{
			if (load == _zoomLoad)
				_zoomFailed = true;
		}
	}

	private void CloseHour()
	{
		_zoomHour = null;
		_zoomTicks = null;
		_zoomFailed = false;
	}

	// One element without content, with its attributes; returns the next sequence number.
	private static int Leaf(RenderTreeBuilder builder, int seq, string element, params (string Name, string Value)[] attributes)
	{
		builder.OpenElement(seq++, element);
		foreach (var (name, value) in attributes)
			builder.AddAttribute(seq++, name, value);
		builder.CloseElement();
		return seq;
	}

	private RenderFragment RenderBars() => builder =>
	{
		// An empty Hours hides the zoom as well, even while an hour is open.
		if (Hours is not { Count: > 0 })
		{
			builder.AddContent(0, NoData("No images in last 24h"));
			return;
		}

		// _zoomHour persists across parameter sets, so new Hours data does not close an open zoom.
		if (_zoomHour is { } zoomHour)
		{
			RenderZoom(builder, zoomHour);
			return;
		}

		var now = DateTime.UtcNow;
		var currentHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);

		// Slot 0 is the current hour, slot 23 the oldest.
		var slots = new HourCount[HoursShown];
		foreach (var count in Hours)
		{
			// Rounding, rather than truncating, tolerates a bucket stamped a little off the hour.
			// For example, 14:59:59 against a current hour of 16:00 gives 1.0, which is slot 1.
			// Counts that are in the future or 24 or more hours old are dropped.
			var hoursAgo = (int)Math.Round((currentHour - count.Hour).TotalHours);
			if (hoursAgo >= 0 && hoursAgo < HoursShown)
				slots[hoursAgo] = count;
		}

		// The floor of 1 avoids a division by zero in barHeight when every slot counts zero. The
		// empty-list case has already returned, but a list whose buckets all fall outside the
		// window still reaches here.
		var max = Math.Max(1, slots.Max(h => h.Count));
		const double slotWidth = (double)W / HoursShown;
		var total = slots.Sum(h => h.Count);
		// WithObjects is capped at Count, here and per bar, so "with detected objects" never
		// exceeds the images shown.
		var totalWithObjects = slots.Sum(h => Math.Min(h.WithObjects, h.Count));

		var seq = 0;
		builder.OpenElement(seq++, "svg");
		builder.AddAttribute(seq++, "class", "hist-svg");
		builder.AddAttribute(seq++, "viewBox", $"0 0 {W} {H}");
		builder.AddAttribute(seq++, "width", "100%");
		builder.AddAttribute(seq++, "height", H.ToString(Inv));
		builder.AddAttribute(seq++, "preserveAspectRatio", "none");
		builder.AddAttribute(seq++, "role", "group");
		builder.AddAttribute(seq++, "aria-label", Name + " images per hour over the last 24 hours");

		seq = Leaf(builder, seq, "line",
			("x1", "0"), ("x2", W.ToString(Inv)), ("y1", "54"), ("y2", "54"),
			("stroke", "var(--text-muted)"), ("stroke-width", "2"), ("stroke-dasharray", "0.1 5"),
			("stroke-linecap", "round"), ("opacity", "0.7"), ("vector-effect", "non-scaling-stroke"));

		for (var slot = 0; slot < HoursShown; slot++)
		{
			var count = slots[slot].Count;
			if (count == 0)
				continue;

			var hits = Math.Min(slots[slot].WithObjects, count);
			var hour = currentHour.AddHours(-slot);
			// Slot 0, the current hour, lands rightmost at x = 23 × 12 = 276; slot 23 lands at x =
			// 0.
			var x = (HoursShown - 1 - slot) * slotWidth;
			// Bars scale to the busiest hour, up to 44 of the 56 units, with a 4-unit minimum so a
			// single image stays visible. For example, 3 of a max of 12 gives 11 units.
			var barHeight = Math.Max(4.0, (double)count / max * 44.0);
			var label = $"{Local(hour, "HH:mm")}–{Local(hour.AddHours(1), "HH:mm")} · {Images(count)}"
				+ (hits == 0 ? "" : ", " + hits.ToString(Inv) + " with detected objects");

			builder.OpenElement(seq++, "g");
			builder.AddAttribute(seq++, "class", "hist-hour");
			if (LoadSnapshots is not null)
			{
				builder.AddAttribute(seq++, "role", "button");
				builder.AddAttribute(seq++, "tabindex", "0");
				builder.AddAttribute(seq++, "aria-label", label + ", show each image");
				builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenHour(hour)));
				// Keeps the click from reaching a clickable ancestor, such as a row link.
				builder.AddEventStopPropagationAttribute(seq++, "onclick", true);
				builder.AddAttribute(seq++, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
					e => e.Key is "Enter" or " " ? OpenHour(hour) : Task.CompletedTask));
				builder.AddEventStopPropagationAttribute(seq++, "onkeydown", true);
			}

			// Full-height transparent hit area, then the bar itself.
			seq = Leaf(builder, seq, "rect",
				("x", N(x)), ("y", "0"), ("width", N(slotWidth)), ("height", H.ToString(Inv)), ("fill", "transparent"));
			seq = Leaf(builder, seq, "rect",
				("class", "hist-bar"), ("x", N(x + 1)), ("y", N(52 - barHeight)), ("width", N(slotWidth - 2)),
				("height", N(barHeight)), ("rx", "2"), ("fill", "var(--accent)"), ("opacity", slot == 0 ? "0.95" : "0.55"));

			if (hits > 0)
			{
				// The dot sits 5 units above the bar top but never above y = 4, so a full-height
				// bar's dot stays inside the viewBox. The zero-length "h0" path with a round cap
				// draws a circle whose size does not scale with the stretched SVG.
				var dot = $"M {N(x + slotWidth / 2)} {N(Math.Max(4.0, 52 - barHeight - 5))} h0";
				seq = Leaf(builder, seq, "path",
					("class", "hist-hit-halo"), ("d", dot), ("stroke-width", "11"),
					("stroke-linecap", "round"), ("vector-effect", "non-scaling-stroke"));
				seq = Leaf(builder, seq, "path",
					("class", "hist-hit " + GroupClassOf(slots[slot].TopGroup)), ("d", dot), ("stroke-width", "7"),
					("stroke-linecap", "round"), ("vector-effect", "non-scaling-stroke"));
			}

			builder.OpenElement(seq++, "title");
			builder.AddContent(seq++, label);
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddContent(seq++, Axis("24h ago", "12h", "Now"));

		var summary = Images(total)
			+ (totalWithObjects == 0 ? "" : " · " + totalWithObjects.ToString(Inv) + " with detected objects (dots)")
			+ (LoadSnapshots is null ? "" : " · select an hour to see each image");
		builder.AddMarkupContent(seq++, "<div class='hist-summary'>" + Esc(summary) + "</div>");
	};

	private void RenderZoom(RenderTreeBuilder builder, DateTime hour)
	{
		var seq = 0;
		var end = hour.AddHours(1);

		builder.AddMarkupContent(seq++,
			$"<div class='hist-zoom-head'><strong>{Esc(Local(hour, "ddd HH:mm"))}–{Esc(Local(end, "HH:mm"))}</strong></div>");

		builder.OpenElement(seq++, "button");
		builder.AddAttribute(seq++, "type", "button");
		builder.AddAttribute(seq++, "class", "btn-ghost hist-back");
		builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseHour));
		builder.AddEventStopPropagationAttribute(seq++, "onclick", true);
		// The icon is decorative; "24h" is the button's accessible text.
		builder.AddMarkupContent(seq++, "<i class='bi bi-arrow-left me-1' aria-hidden='true'></i>24h");
		builder.CloseElement();

		if (_zoomFailed)
		{
			builder.AddContent(seq++, NoData("Could not load the images of this hour"));
			return;
		}

		if (_zoomTicks is null)
		{
			builder.AddContent(seq++, NoData("Loading…"));
			return;
		}

		var canOpen = OnOpenSnapshot.HasDelegate;

		builder.OpenElement(seq++, "svg");
		builder.AddAttribute(seq++, "class", "hist-svg");
		builder.AddAttribute(seq++, "viewBox", $"0 0 {W} {H}");
		builder.AddAttribute(seq++, "width", "100%");
		builder.AddAttribute(seq++, "height", H.ToString(Inv));
		builder.AddAttribute(seq++, "preserveAspectRatio", "none");
		builder.AddAttribute(seq++, "role", "group");
		builder.AddAttribute(seq++, "aria-label", Name + ": " + Images(_zoomTicks.Count) + " in this hour");

		seq = Leaf(builder, seq, "rect",
			("x", "0"), ("y", "16"), ("width", W.ToString(Inv)), ("height", "24"), ("rx", "3"),
			("fill", "var(--bg-raised)"), ("stroke", "var(--border)"), ("stroke-width", "1"),
			("vector-effect", "non-scaling-stroke"));

		// Quarter-hour grid lines.
		for (var minute = 15; minute < 60; minute += 15)
		{
			// Lines are measured from the right edge, so minute 15 sits at 288 × 0.75 = 216,
			// whereas ticks run left to right. The three lines at 15, 30 and 45 land symmetrically
			// either way.
			var gridX = N(W * (1 - minute / 60.0));
			seq = Leaf(builder, seq, "line",
				("x1", gridX), ("y1", "12"), ("x2", gridX), ("y2", "44"),
				("stroke", "var(--border)"), ("stroke-width", "1"), ("stroke-dasharray", "2 3"),
				("vector-effect", "non-scaling-stroke"));
		}

		// Ticks with detections last, so they are drawn on top.
		foreach (var tick in _zoomTicks.OrderBy(t => t.HasObjects))
		{
			// The minutes into the hour are mapped onto 2..286. Times outside the hour are clamped
			// to its edges, so a tick at exactly the end of the hour sits at x = 286.
			var x = Math.Clamp((tick.Time - hour).TotalMinutes / 60.0, 0.0, 1.0) * (W - 4) + 2;
			var halfLength = tick.HasObjects ? 15 : 10;
			var label = Local(tick.Time, "HH:mm:ss") + (tick.HasObjects ? ": " + DetectionDisplay.SummaryOf(tick.Objects) : "");
			// Copied to a local so that each tick's handler captures its own id.
			var imageId = tick.ImageId;

			builder.OpenElement(seq++, "g");
			builder.AddAttribute(seq++, "class", "hist-tick" + (tick.HasObjects ? " hist-tick-hit " + GroupClassOf(tick.Objects) : ""));
			if (canOpen)
			{
				builder.AddAttribute(seq++, "role", "button");
				// Only ticks with detections are in the tab order; the rest can be clicked but are
				// skipped by the Tab key.
				builder.AddAttribute(seq++, "tabindex", tick.HasObjects ? "0" : "-1");
				builder.AddAttribute(seq++, "aria-label", "Open snapshot " + label);
				builder.AddAttribute(seq++, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenSnapshot.InvokeAsync(imageId)));
				builder.AddEventStopPropagationAttribute(seq++, "onclick", true);
				builder.AddAttribute(seq++, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
					e => e.Key is "Enter" or " " ? OnOpenSnapshot.InvokeAsync(imageId) : Task.CompletedTask));
				builder.AddEventStopPropagationAttribute(seq++, "onkeydown", true);
			}

			seq = Leaf(builder, seq, "rect",
				("x", N(x - 2)), ("y", "0"), ("width", "4"), ("height", H.ToString(Inv)), ("fill", "transparent"));
			seq = Leaf(builder, seq, "line",
				("x1", N(x)), ("y1", (28 - halfLength).ToString(Inv)), ("x2", N(x)), ("y2", (28 + halfLength).ToString(Inv)),
				("stroke-width", tick.HasObjects ? "3" : "2"), ("stroke-linecap", "round"),
				("vector-effect", "non-scaling-stroke"));

			builder.OpenElement(seq++, "title");
			builder.AddContent(seq++, label);
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.CloseElement();
		builder.AddContent(seq++, Axis(Local(hour, "HH:mm"), Local(hour.AddMinutes(30), "HH:mm"), Local(end, "HH:mm")));

		var withObjects = _zoomTicks.Count(t => t.HasObjects);
		var summary = Images(_zoomTicks.Count) + " in this hour"
			+ (withObjects == 0 ? "" : " · " + withObjects.ToString(Inv) + " with detected objects")
			+ (canOpen ? " · select one to open it" : "");
		builder.AddMarkupContent(seq++, "<div class='hist-summary'>" + Esc(summary) + "</div>");
	}
}
