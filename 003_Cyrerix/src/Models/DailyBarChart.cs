/*
 * Turns per-day counts into one self-contained SVG string: each day becomes a rect scaled against
 * the largest count, with an HTML-encoded title as its tooltip, and the svg element carries an
 * aria-label giving the total and the peak. An empty list gives an empty string.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace Cyrerix.Models;

/// <summary>
/// A bar chart of events per day rendered as inline SVG, one bar per day with a native tooltip.
/// No external libraries and no JS.
/// </summary>
public static class DailyBarChart
{
    const int Height = 80;
    const double BarWidth = 14;
    const double Gap = 3;

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Render(IReadOnlyList<(DateTime Day, int Count)> days)
    {
        if (days.Count == 0)
            return "";

        // The floor of 1 stops the division below from being by zero when every count is 0; those
        // days all draw at the 2-unit minimum.
        var max = Math.Max(1, days.Max(d => d.Count));
        var busiest = days.MaxBy(d => d.Count);
        var total = days.Sum(d => d.Count);

        // Seven days span 7 × 17 − 3 = 116 units, with no gap after the last bar.
        var width = days.Count * (BarWidth + Gap) - Gap;
        var sb = new StringBuilder();

        for (var i = 0; i < days.Count; i++)
        {
            var (day, count) = days[i];
            var h = Math.Max(2, (count / (double)max) * Height);
            var x = i * (BarWidth + Gap);
            var y = Height - h;
            // The last entry is coloured as today, so days must arrive oldest first.
            var isToday = i == days.Count - 1;
            var fill = isToday ? "var(--accent)" : count > 0 ? "var(--success)" : "var(--border)";

            var title = WebUtility.HtmlEncode($"{day:MMM d}: {count:N0} event{(count == 1 ? "" : "s")}");
            // Invariant culture keeps the decimal point a dot inside the attributes.
            sb.Append(Inv, $"<rect x=\"{x:F1}\" y=\"{y:F1}\" width=\"{BarWidth:F1}\" height=\"{h:F1}\" rx=\"2\" fill=\"{fill}\"><title>{title}</title></rect>");
        }

        var label = WebUtility.HtmlEncode(
            $"Events received per day over the last {days.Count} days: {total:N0} in total, peak {busiest.Count:N0} on {busiest.Day:MMM d}.");

        return $"<svg viewBox=\"0 0 {width:F0} {Height}\" width=\"100%\" height=\"{Height}\" xmlns=\"http://www.w3.org/2000/svg\" style=\"display:block;\" role=\"img\" aria-label=\"{label}\"><title>{label}</title>{sb}</svg>";
    }
}
