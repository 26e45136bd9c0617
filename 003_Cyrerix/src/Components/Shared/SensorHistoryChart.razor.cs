using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Shared;

public class SensorHistoryChart : ComponentBase
{
    /// <summary>
    /// W is the SVG viewBox width: 288 / 144 slots gives each 10-minute slot 2 units of width.
    /// </summary>
    internal const int W = 288;
    internal const int H = 56;
    internal const int SlotMinutes = 10;
    /// <summary>
    /// 144 slots of 10 minutes cover exactly 24 hours; index 0 is the current slot.
    /// </summary>
    internal const int Slots = 144;

    private SensorType _type;
    private string? _unit;
    private string? _name;
    private IReadOnlyList<ReadingBucket>? _readings;
    private IReadOnlyList<HourCount>? _hours;
    private bool _canOpenHours;
    private bool _canOpenPictures;
    private bool _parametersSeen;
    private bool _skipRender;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [Parameter, EditorRequired] public SensorType Type { get; set; }

    [Parameter] public string? Unit { get; set; } = "";
    [Parameter] public string? Name { get; set; } = "";

    /// <summary>
    /// Whether limits are set. Together with the type it decides whether values are shown as measurements.
    /// </summary>
    [Parameter] public bool HasLimits { get; set; }

    /// <summary>
    /// Depends on HasLimits, which OnParametersSet does not track, so a change to HasLimits alone
    /// does not force a redraw.
    /// </summary>
    private bool Measuring => SensorMeta.IsMeasuring(Type, HasLimits);

    [Parameter] public IReadOnlyList<ReadingBucket>? Readings { get; set; }

    /// <summary>
    /// Per-hour snapshot counts for the last 24 hours, used for visual sensor types only.
    /// </summary>
    [Parameter] public IReadOnlyList<HourCount>? Hours { get; set; }

    /// <summary>
    /// Loads the snapshots for one hour; handed on to the snapshot bars.
    /// </summary>
    [Parameter] public Func<DateTime, Task<List<SnapshotTick>>>? LoadSnapshots { get; set; }

    /// <summary>
    /// Handed on to the snapshot bars.
    /// </summary>
    [Parameter] public EventCallback<int> OnOpenSnapshot { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (SensorMeta.IsVisual(Type))
        {
            builder.OpenComponent<SnapshotBars>(0);
            builder.AddComponentParameter(1, "Name", Name);
            builder.AddComponentParameter(2, "Hours", Hours);
            builder.AddComponentParameter(3, "LoadSnapshots", LoadSnapshots);
            builder.AddComponentParameter(4, "OnOpenSnapshot", EventCallback.Factory.Create<int>(this, OnOpenSnapshot));
            builder.CloseComponent();
            return;
        }

        if (SensorMeta.IsBinary(Type) && !Measuring)
            builder.AddContent(5, RenderState());
        else
            builder.AddContent(6, RenderAnalog());
    }

    /// <summary>
    /// Skips the next render when no parameter changed since the last time.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Readings and Hours are compared by reference, so a caller must pass a new list instance
        // to get a redraw after changing data. Callback targets are not compared, only whether one
        // is set.
        _skipRender = _parametersSeen
            && _type == Type
            && _unit == Unit
            && _name == Name
            && ReferenceEquals(_readings, Readings)
            && ReferenceEquals(_hours, Hours)
            && _canOpenHours == !(LoadSnapshots is null)
            && _canOpenPictures == OnOpenSnapshot.HasDelegate;

        _parametersSeen = true;
        _type = Type;
        _unit = Unit;
        _name = Name;
        _readings = Readings;
        _hours = Hours;
        _canOpenHours = !(LoadSnapshots is null);
        _canOpenPictures = OnOpenSnapshot.HasDelegate;
    }

    protected override bool ShouldRender()
    {
        // Only one render is suppressed; the flag is cleared right away so a later StateHasChanged
        // still renders.
        if (!_skipRender)
            return true;
        _skipRender = false;
        return false;
    }

    /// <summary>
    /// Clears the flag after any render, so a skip never carries over into a later parameter set.
    /// </summary>
    protected override void OnAfterRender(bool firstRender) => _skipRender = false;

    private static string N(double v) => v.ToString("0.#", Inv);

    /// <summary>
    /// Formats a UTC time in the tenant's time zone.
    /// </summary>
    private string Local(DateTime utc, string format) => Clock.ToLocal(utc).ToString(format, Inv);

    /// <summary>
    /// Time labels under the chart.
    /// </summary>
    private static MarkupString Axis(string left, string mid, string right) => new(
        $"<div class='hist-axis'><span>{WebUtility.HtmlEncode(left)}</span>" +
        $"<span>{WebUtility.HtmlEncode(mid)}</span><span>{WebUtility.HtmlEncode(right)}</span></div>");

    /// <summary>
    /// A faint halo behind a dot marking the latest value.
    /// </summary>
    private static string Pulse(double x, double y, string color) =>
        $"<path class='hist-pulse' d='M {N(x)} {N(y)} h0' stroke='{color}' stroke-width='14' " +
        "stroke-linecap='round' vector-effect='non-scaling-stroke' opacity='0.25'/>" +
        $"<path d='M {N(x)} {N(y)} h0' stroke='{color}' stroke-width='7' " +
        "stroke-linecap='round' vector-effect='non-scaling-stroke'/>";

    private static string Esc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>
    /// The last value of a bucket, or its maximum when it has none.
    /// </summary>
    internal static double LastValue(ReadingBucket b) => double.IsNaN(b.Last) ? b.Max : b.Last;

    /// <summary>
    /// State per 10-minute slot, index 0 being the current slot: 1 = on, 0 = off, -1 = no reading.
    /// When the data shows the sensor has been off at some point, it reports on change, so a slot
    /// without a reading carries on the last state of the slot before it.
    /// </summary>
    internal static int[] StateSlots(IReadOnlyList<ReadingBucket> readings, DateTime now)
    {
        // Floors to the 10-minute slot, e.g. 14:37:12 becomes 14:30:00, tagged as UTC.
        DateTime SlotOf(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute / SlotMinutes * SlotMinutes, 0, DateTimeKind.Utc);

        DateTime nowSlot = SlotOf(now);
        var slots = Enumerable.Repeat(-1, Slots).ToArray();
        // Evidence that the sensor reports changes rather than samples: some bucket was off,
        // partly off or ended off. Without it, gaps are left as missing instead of carried
        // forward.
        bool filling = readings.Any(b => b.Max <= 0 || b.Average < b.Max || LastValue(b) <= 0);

        var bySlot = new Dictionary<DateTime, ReadingBucket>();
        DateTime first = DateTime.MaxValue;
        foreach (var b in readings)
        {
            DateTime s = SlotOf(b.Timestamp);
            // When two buckets fall in the same slot, the later one in the list wins.
            bySlot[s] = b;
            if (s < first) first = s;
        }

        int last = -1;
        // Walks from the oldest slot to the newest, so a carried state flows forward in time.
        for (int i = Slots - 1; i >= 0; i--)
        {
            DateTime slot = nowSlot.AddMinutes(-i * SlotMinutes);
            if (bySlot.TryGetValue(slot, out var b))
            {
                // Any on value within the bucket marks the whole slot as on.
                slots[i] = b.Max > 0 ? 1 : 0;
                // The carried state is the bucket's closing value, not its maximum; -1 turns
                // carrying off when not filling.
                last = filling ? (LastValue(b) > 0 ? 1 : 0) : -1;
            }
            else if (last >= 0)
            {
                slots[i] = last;
            }
            // Slots after the first reading but before any reading inside the window count as off.
            else if (filling && readings.Count > 0 && slot >= first)
            {
                slots[i] = 0;
            }
        }
        return slots;
    }

    private RenderFragment RenderState() => builder =>
    {
        if (Readings is not { Count: > 0 })
        {
            builder.AddContent(0, NoData("No data in last 24h"));
            return;
        }

        DateTime now = DateTime.UtcNow;
        int[] slots = StateSlots(Readings, now);
        const double h = H;
        const double slotWidth = (double)W / Slots;
        string on = SensorMeta.CountsAsAlarm(Type) ? "var(--danger)" : "var(--accent)";
        string onLabel = SensorMeta.FormatValue(Type, 1, Unit, Measuring);
        string offLabel = SensorMeta.FormatValue(Type, 0, Unit, Measuring);

        string StateColor(int state) => state == 1 ? on : "var(--text-muted)";
        double SlotX(int k) => W - k * slotWidth;

        int activeSlots = 0;
        int changes = 0, prev = -1;
        for (int i = 0; i < Slots; i++)
        {
            if (slots[i] == 1) activeSlots++;
            // Missing slots are skipped, so on, missing, on counts as no change.
            if (prev != -1 && slots[i] != -1 && slots[i] != prev) changes++;
            if (slots[i] != -1) prev = slots[i];
        }
        // Missing slots before the latest reported one count as off; those after it stay missing.
        var analysis = (int[])slots.Clone();
        int lastReported = Array.FindLastIndex(analysis, x => x != -1);
        for (int i = 0; i < lastReported; i++)
            if (analysis[i] == -1) analysis[i] = 0;

        DateTime nowSlot = new(now.Year, now.Month, now.Day, now.Hour, now.Minute / SlotMinutes * SlotMinutes, 0, DateTimeKind.Utc);

        var sb = new StringBuilder();
        // Lines then the pulse: later SVG elements paint over earlier ones.
        sb.Append($"<svg class='hist-svg' viewBox='0 0 {W} {h}' width='100%' height='{h}' preserveAspectRatio='none' " +
            $"role='img' aria-label='{Esc(Name + " state over the last 24 hours")}'>");
        for (int h6 = 6; h6 < 24; h6 += 6)
            sb.Append($"<line x1='{N(W * h6 / 24.0)}' y1='2' x2='{N(W * h6 / 24.0)}' y2='{h - 2}' " +
                "stroke='var(--border)' stroke-width='1' stroke-dasharray='2 4' opacity='0.6' " +
                "vector-effect='non-scaling-stroke'/>");

        // Dotted baseline through the middle.
        sb.Append($"<line x1='0' y1='{N(28)}' x2='{W}' y2='{N(28)}' stroke='var(--text-muted)' stroke-width='2' " +
            "stroke-dasharray='0.1 5' stroke-linecap='round' opacity='0.7' vector-effect='non-scaling-stroke'/>");

        // Consecutive slots with the same state are drawn as one line.
        var runs = new List<(int From, int To, int Value)>();
        int at = 0;
        while (at < Slots)
        {
            if (analysis[at] == -1) { at++; continue; }
            int start = at;
            while (at < Slots && analysis[at] == analysis[start]) at++;
            runs.Add((start, at - 1, analysis[start]));
        }
        foreach (var (from, to, value) in runs)
        {
            // Runs are indexed newest first, so the run's oldest slot (To) gives its start time.
            DateTime tip = nowSlot.AddMinutes(-to * SlotMinutes);              // start of the run
            // A run reaching slot 0 ends now; otherwise it ends where the newer slot From - 1
            // begins.
            DateTime tail = from == 0 ? now : nowSlot.AddMinutes(-(from - 1) * SlotMinutes);
            string tooltip = SensorMeta.FormatValue(Type, value, Unit, Measuring) +
                " · " + Local(tip, "HH:mm") + "–" + Local(tail, "HH:mm");
            // SlotX(k) = 288 - 2k, so slot 0 spans x 286 to 288 and a run covers SlotX(To + 1) to
            // SlotX(From).
            sb.Append($"<line x1='{N(SlotX(to + 1))}' y1='{N(28)}' x2='{N(SlotX(from))}' y2='{N(28)}' " +
                $"stroke='{StateColor(value)}' stroke-width='3' stroke-linecap='butt' vector-effect='non-scaling-stroke'><title>{Esc(tooltip)}</title></line>");
        }
        // A dot where one run directly follows the next.
        for (int at0 = 0; at0 + 1 < runs.Count; at0++)
        {
            // Only touching runs get a dot; runs separated by missing slots get none.
            if (runs[at0].To + 1 != runs[at0 + 1].From) continue;
            DateTime when = nowSlot.AddMinutes(-runs[at0].To * SlotMinutes);
            sb.Append($"<path d='M {N(SlotX(runs[at0].To + 1))} {N(28)} h0' stroke='{StateColor(runs[at0].Value)}' " +
                $"stroke-width='8' stroke-linecap='round' vector-effect='non-scaling-stroke'><title>{Esc(SensorMeta.FormatValue(Type, runs[at0].Value, Unit, Measuring) + " from " + Local(when, "HH:mm"))}</title></path>");
        }
        // Last, so the pulse is never covered.
        if (runs.Count > 0 && runs[0].From == 0) sb.Append(Pulse(W - 1.5, 28, StateColor(runs[0].Value)));

        sb.Append("</svg>");

        // Total on time: e.g. 15 on slots give 150 minutes, shown as "2h 30m".
        var offFor = TimeSpan.FromMinutes(activeSlots * SlotMinutes);
        string summary = activeSlots == 0
            ? "Always " + offLabel.ToLowerInvariant() + " · no activity"
            : onLabel + " " + (offFor.TotalHours >= 1 ? $"{(int)offFor.TotalHours}h {offFor.Minutes}m" : $"{offFor.Minutes}m") +
                " · " + changes + " change" + (changes == 1 ? "" : "s");

        builder.AddMarkupContent(1, $"<div class='hist-legend'>" +
            $"<span class='hist-key'><i style='background:{on}'></i>{Esc(onLabel)}</span>" +
            $"<span class='hist-key'><i class='off'></i>{Esc(offLabel)}</span>" +
            $"<span class='hist-summary'>{Esc(summary)}</span></div>");
        builder.AddMarkupContent(2, sb.ToString());
        builder.AddContent(3, Axis("24h ago", "12h", "Now"));
    };

    private RenderFragment RenderAnalog() => builder =>
    {
        if (Readings is not { Count: > 0 })
        {
            builder.AddContent(0, NoData("No data in last 24h"));
            return;
        }

        var now = DateTime.UtcNow;
        // Only readings from the last 24 hours, newest first.
        var pts = Readings.Where(r => now - r.Timestamp is { TotalHours: >= 0 and <= 24 }).OrderByDescending(r => r.Timestamp).ToList();
        if (pts.Count == 0)
        {
            builder.AddContent(0, NoData("No data in last 24h"));
            return;
        }

        double low = pts.Min(p => p.Average), high = pts.Max(p => p.Average);
        double lo = low, hi = high;
        // A flat series gets ±1 around its value (20 gives 19..21) to avoid dividing by zero;
        // otherwise 10% padding, e.g. 10..20 becomes 9..21.
        if (hi - lo < 1e-9) { lo -= 1; hi += 1; } else { double pad = (hi - lo) * 0.1; lo -= pad; hi += pad; }
        // X depends on the timestamp alone, so a new reading never moves the others.
        double X(ReadingBucket r) => (1 - Math.Clamp((now - r.Timestamp).TotalHours / 24, 0, 1)) * (W - 6) + 3;
        // Maps hi to y = 4 and lo to y = 48 (4 + 44), above the baseline at 54.
        double Y(double v) => 4 + (1 - (v - lo) / (hi - lo)) * (H - 12);

        var coords = pts.Select(p => (x: X(p), y: Y(p.Average))).ToList();

        var sb = new StringBuilder();
        // Lines first, pulse last.
        sb.Append($"<svg class='hist-svg' viewBox='0 0 {W} {H}' width='100%' height='{H}' preserveAspectRatio='none' " +
            $"role='img' aria-label='{WebUtility.HtmlEncode($"{Name} values over the last 24 hours, from {SensorMeta.FormatValue(Type, low, Unit, Measuring)} to {SensorMeta.FormatValue(Type, high, Unit, Measuring)}")}'>");
        // Baseline and dashed midline.
        sb.Append($"<line x1='0' y1='{H - 2}' x2='{W}' y2='{H - 2}' stroke='var(--border)' stroke-width='1' vector-effect='non-scaling-stroke'/>");
        sb.Append($"<line x1='0' y1='{N(28)}' x2='{W}' y2='{N(28)}' stroke='var(--border)' stroke-width='1' " +
            "stroke-dasharray='2 4' opacity='0.6' vector-effect='non-scaling-stroke'/>");

        // The line is broken wherever readings are more than 30 minutes apart; the gap is drawn dotted.
        var segments = new List<List<(double x, double y)>> { new() { coords[0] } };
        for (int i = 1; i < pts.Count; i++)
        {
            // pts is newest first, so pts[i - 1] is the later reading of the pair.
            if ((pts[i - 1].Timestamp - pts[i].Timestamp).TotalMinutes > 30)
            {
                GapLine(coords[i].x, coords[i].y, coords[i - 1].x, coords[i - 1].y);
                segments.Add(new List<(double, double)>());
            }
            segments[^1].Add(coords[i]);
        }

        void GapLine(double x1, double y1, double x2, double y2) =>
            sb.Append($"<line x1='{N(x1)}' y1='{N(y1)}' x2='{N(x2)}' y2='{N(y2)}' stroke='var(--text-muted)' " +
                "stroke-width='2' stroke-dasharray='0.1 5' stroke-linecap='round' opacity='0.7' vector-effect='non-scaling-stroke'/>");

        // Dotted from the left edge to the oldest reading, and from the newest reading to the right edge
        // when it is older than 30 minutes.
        GapLine(0, coords[^1].y, coords[^1].x, coords[^1].y);
        if ((now - pts[0].Timestamp).TotalMinutes > 30) GapLine(coords[0].x, coords[0].y, W, coords[0].y);

        foreach (var seg in segments)
        {
            // A segment with one reading has no line or area; only its dot is drawn.
            if (seg.Count < 2) continue;
            string path = SmoothPath(seg);                 // one path for both the area and the line
            sb.Append($"<path d='{path} L {N(seg[^1].x)} {H - 2} L {N(seg[0].x)} {H - 2} Z' fill='var(--accent)' opacity='0.14'/>");
            // vector-effect for the stroke avoids the slight thickening that comes with the stretch.
            sb.Append($"<path d='{path}' fill='none' stroke='var(--accent)' stroke-width='2' stroke-linecap='round' stroke-linejoin='round' vector-effect='non-scaling-stroke'/>");
        }

        // A dot per reading; all but the newest are dimmed.
        for (int i = 0; i < pts.Count; i++)
        {
            string tip = SensorMeta.FormatValue(Type, pts[i].Average, Unit, Measuring) + " · " + Local(pts[i].Timestamp, "HH:mm");
            // Smaller dots above 60 readings keep dense charts readable.
            sb.Append($"<path d='M {N(coords[i].x)} {N(coords[i].y)} h0' stroke='var(--accent)' stroke-width='{(pts.Count > 60 ? 4 : 6)}' " +
                $"stroke-linecap='round' vector-effect='non-scaling-stroke'{(i == 0 ? "" : " opacity='0.75'")}><title>{Esc(tip)}</title></path>");
        }
        // Last, so the pulse is never covered.
        sb.Append(Pulse(coords[0].x, coords[0].y, "var(--accent)"));
        sb.Append("</svg>");

        builder.AddMarkupContent(1, sb.ToString());
        builder.AddContent(2, Axis("24h ago", "12h", "Now"));
        builder.AddMarkupContent(3, $"<div class='hist-summary'>Low {Esc(SensorMeta.FormatValue(Type, low, Unit, Measuring))} · High {Esc(SensorMeta.FormatValue(Type, high, Unit, Measuring))}</div>");
    };

    /// <summary>
    /// A smoothed cubic Bézier path through the points.
    /// </summary>
    private static string SmoothPath(List<(double x, double y)> pts)
    {
        // Needs at least one point; callers pass segments of two or more.
        var sb = new StringBuilder("M " + N(pts[0].x) + " " + N(pts[0].y));
        for (int i = 1; i < pts.Count; i++)
        {
            // Neighbours are clamped at the ends, so the first and last curves use the endpoint
            // itself as the missing neighbour.
            var p0 = pts[Math.Max(0, i - 2)];
            var p1 = pts[i - 1];
            var p2 = pts[i];
            var p3 = pts[Math.Min(pts.Count - 1, i + 1)];
            // Control points lie a fifth-and-a-bit (1/5.5) of the neighbour span along the
            // tangent; a larger divisor gives a tighter curve.
            sb.Append($" C {N(p1.x + (p2.x - p0.x) / 5.5)} {N(p1.y + (p2.y - p0.y) / 5.5)} " +
                      $"{N(p2.x - (p3.x - p1.x) / 5.5)} {N(p2.y - (p3.y - p1.y) / 5.5)} {N(p2.x)} {N(p2.y)}");
        }
        return sb.ToString();
    }

    private static MarkupString NoData(string text) =>
        new("<div class='hist-empty'>" + WebUtility.HtmlEncode(text) + "</div>");

    /// <summary>
    /// Used by Local to show tooltip times in the tenant's zone instead of UTC.
    /// </summary>
    [Inject] private TenantClock Clock { get; set; } = null!;
}
