using Cyrerix.Models;

namespace Cyrerix.Services.Schedules;

/// <summary>A span of UTC instants, start included, end excluded.</summary>
public readonly record struct ScheduleInterval(DateTime StartUtc, DateTime EndUtc)
{
    public bool Contains(DateTime utc) => utc >= StartUtc && utc < EndUtc;
}

/// <summary>Where a window begins or ends.</summary>
public readonly record struct ScheduleTransition(DateTime AtUtc, ScheduleEdge Edge);

/// <summary>
/// Reads a Schedule definition into plain UTC intervals in the Schedule's own time zone, handling daylight
/// saving in one place.
///
/// A local time skipped by a jump forward maps to the first instant the wall clock reads it or later, so a
/// window that touches the gap is never lost. A local time repeated by a fall back maps a window's start to
/// its first occurrence and its end to its second, so the window covers the repeated hour. All bounds are
/// truncated to whole milliseconds.
/// </summary>
public static class ScheduleEvaluator
{
    /// <summary>How far beyond the requested span windows are built, so one straddling either end stays whole.</summary>
    private static readonly TimeSpan Margin = TimeSpan.FromDays(2);

    public static bool IsActive(ScheduleDefinition def, DateTime utcNow, TimeZoneInfo zone)
    {
        // Checked first so a schedule of only excludes never builds intervals at all.
        if (!def.Entries.Exists(e => e.Effect == ScheduleEffect.Include))
        {
            return false; // excludes alone never open a window
        }
        var now = AsUtc(utcNow);
        // Intervals come back merged and sorted, so at most one can contain now.
        foreach (var interval in Build(def, now, now, zone))
        {
            if (interval.Contains(now))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Active instants over a span, as the schedule preview has to draw them.</summary>
    public static List<ScheduleInterval> ActiveIntervals(ScheduleDefinition def, DateTime fromUtc, DateTime toUtc, TimeZoneInfo zone)
    {
        var from = AsUtc(fromUtc);
        var to = AsUtc(toUtc);
        return Build(def, from, to, zone).FindAll(i => i.EndUtc > from && i.StartUtc < to);
    }

    /// <summary>The boundaries a schedule can fire on, in order.</summary>
    public static List<ScheduleTransition> Transitions(ScheduleDefinition def, DateTime fromUtc, DateTime toUtc, TimeZoneInfo zone)
    {
        var from = AsUtc(fromUtc);
        var to = AsUtc(toUtc);
        var result = new List<ScheduleTransition>();
        if (to <= from)
        {
            return result;
        }
        foreach (var interval in Build(def, from, to, zone))
        {
            // A start exactly at from is left out, so asking again from the last edge returned
            // never yields that edge twice; an edge exactly at to is kept.
            if (interval.StartUtc > from && interval.StartUtc <= to)
            {
                result.Add(new ScheduleTransition(interval.StartUtc, ScheduleEdge.Start));
            }
            if (interval.EndUtc > from && interval.EndUtc <= to)
            {
                result.Add(new ScheduleTransition(interval.EndUtc, ScheduleEdge.End));
            }
        }
        result.Sort((a, b) => a.AtUtc.CompareTo(b.AtUtc));
        return result;
    }

    /// <summary>
    /// The first boundary after a moment, or null when none falls within maxDays — the search span grows
    /// step by step up to that limit.
    /// </summary>
    public static ScheduleTransition? NextTransition(ScheduleDefinition def, DateTime afterUtc, TimeZoneInfo zone, int maxDays = 400)
    {
        var after = AsUtc(afterUtc);
        // Short spans are tried first so a near edge is found cheaply; each step rebuilds all
        // windows over the longer span. maxDays below 3 still only searches maxDays.
        foreach (var days in new[] { 3, 31, 120, maxDays })
        {
            var found = Transitions(def, after, after.AddDays(Math.Min(days, maxDays)), zone);
            if (found.Count > 0)
            {
                return found[0];
            }
            if (days >= maxDays)
            {
                break;
            }
        }
        return null;
    }

    // The arithmetic: windows day by day, Includes and Excludes merged, Excludes cut out.

    private static List<ScheduleInterval> Build(ScheduleDefinition def, DateTime fromUtc, DateTime toUtc, TimeZoneInfo zone)
    {
        var lo = fromUtc - Margin;
        var hi = toUtc + Margin;
        var includes = new List<ScheduleInterval>();
        var excludes = new List<ScheduleInterval>();
        var first = Unspecified(TimeZoneInfo.ConvertTimeFromUtc(lo, zone)).Date;
        var last = Unspecified(TimeZoneInfo.ConvertTimeFromUtc(hi, zone)).Date;

        foreach (var entry in def.Entries)
        {
            var target = entry.Effect == ScheduleEffect.Exclude ? excludes : includes;
            if (entry.Kind == ScheduleEntryKind.Weekly)
            {
                // An end earlier than the start runs into the next day: 22:00–06:00 ends at 1440 +
                // 360 minutes past that day's midnight.
                var overnight = entry.ToMinutes < entry.FromMinutes;
                // Days are local dates widened by the margin, so an overnight window begun the day
                // before the span is still built.
                for (var day = first; day <= last; day = day.AddDays(1))
                {
                    if (!entry.Days.Contains(day.DayOfWeek))
                    {
                        continue;
                    }
                    var start = LocalToUtc(day.AddMinutes(entry.FromMinutes), zone, isStart: true);
                    var end = LocalToUtc(day.AddMinutes(overnight ? 1440 + entry.ToMinutes : entry.ToMinutes), zone, isStart: false);
                    Add(target, start, end, lo, hi);
                }
            }
            else if (entry is { Kind: ScheduleEntryKind.Once, From: { } fromLocal, To: { } toLocal })
            {
                Add(target, LocalToUtc(fromLocal, zone, true), LocalToUtc(toLocal, zone, false), lo, hi);
            }
        }
        // Includes and excludes are each merged first; Subtract relies on both lists being sorted
        // and non-overlapping.
        return Subtract(Merge(includes), Merge(excludes));
    }

    private static void Add(List<ScheduleInterval> target, DateTime start, DateTime end, DateTime lo, DateTime hi)
    {
        // Empty or reversed windows, e.g. from an unreadable clock time, are dropped here.
        if (end > start && end > lo && start < hi)
        {
            target.Add(new ScheduleInterval(start, end));
        }
    }

    private static List<ScheduleInterval> Merge(List<ScheduleInterval> list)
    {
        if (list.Count < 2)
        {
            return list;
        }
        list.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));
        var result = new List<ScheduleInterval>(list.Count);
        var current = list[0];
        for (var i = 1; i < list.Count; i++)
        {
            // Touching windows join too, so 08:00–12:00 and 12:00–17:00 give one interval with no
            // edge at noon.
            if (list[i].StartUtc <= current.EndUtc)
            {
                current = current with { EndUtc = list[i].EndUtc > current.EndUtc ? list[i].EndUtc : current.EndUtc };
            }
            else
            {
                result.Add(current);
                current = list[i];
            }
        }
        result.Add(current);
        return result;
    }

    private static List<ScheduleInterval> Subtract(List<ScheduleInterval> includes, List<ScheduleInterval> excludes)
    {
        if (excludes.Count == 0)
        {
            return includes;
        }
        var result = new List<ScheduleInterval>(includes.Count);
        foreach (var include in includes)
        {
            var start = include.StartUtc;
            foreach (var exclude in excludes)
            {
                if (exclude.EndUtc <= start)
                {
                    continue;
                }
                if (exclude.StartUtc >= include.EndUtc)
                {
                    // Excludes are sorted, so once one begins past this include none later can
                    // touch it.
                    break;
                }
                if (exclude.StartUtc > start)
                {
                    result.Add(new ScheduleInterval(start, exclude.StartUtc));
                }
                // The part under the exclude is skipped; what follows resumes from its end.
                start = exclude.EndUtc;
                if (start >= include.EndUtc)
                {
                    break;
                }
            }
            if (start < include.EndUtc)
            {
                result.Add(new ScheduleInterval(start, include.EndUtc));
            }
        }
        return result;
    }

    /// <summary>
    /// A local moment as a UTC instant. A time that doesn't exist (spring forward) maps to the first instant
    /// the wall clock reads it or later. A time that exists twice (fall back) maps a start to its first
    /// occurrence and an end to its second, so the window covers the repeated hour.
    /// </summary>
    internal static DateTime LocalToUtc(DateTime local, TimeZoneInfo zone, bool isStart)
    {
        local = Unspecified(local);
        if (zone.IsInvalidTime(local))
        {
            return Truncate(EndOfGap(local, zone));
        }
        if (zone.IsAmbiguousTime(local))
        {
            var offsets = zone.GetAmbiguousTimeOffsets(local);
            // The larger offset is the earlier UTC instant, so a start takes the first occurrence
            // and an end the second; e.g. 01:30 at offsets +2 and +1 gives 23:30 and 00:30 UTC.
            var offset = isStart ? offsets.Max() : offsets.Min();
            return Truncate(DateTime.SpecifyKind(local - offset, DateTimeKind.Utc));
        }
        return Truncate(TimeZoneInfo.ConvertTimeToUtc(local, zone));
    }

    /// <summary>The first instant, to the second, whose wall clock reads the given local time or later.</summary>
    private static DateTime EndOfGap(DateTime local, TimeZoneInfo zone)
    {
        // Binary search over 52 hours of instants around the local value; the wall clock only moves forward
        // across them, so the first instant reading the local time or later is found.
        var low = DateTime.SpecifyKind(local.AddHours(-26), DateTimeKind.Utc);
        long tooEarly = 0;
        // 52 hours in seconds bounds the search at 26 hours either side, wider than any UTC
        // offset, so the answer lies inside; about 18 steps.
        long reads = 52 * 3600;
        while (reads - tooEarly > 1)
        {
            var middle = tooEarly + (reads - tooEarly) / 2;
            var instant = low.AddSeconds(middle);
            // Adding the offset gives the wall-clock reading of this instant, compared with the
            // skipped local time.
            if (instant + zone.GetUtcOffset(instant) >= local)
            {
                reads = middle;
            }
            else
            {
                tooEarly = middle;
            }
        }
        return low.AddSeconds(reads);
    }

    /// <summary>Drops everything below a millisecond and marks the value as UTC.</summary>
    private static DateTime Truncate(DateTime utc) => DateTime.SpecifyKind(new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);

    private static DateTime Unspecified(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Unspecified);

    /// <summary>
    /// A value of unspecified kind is taken to already be UTC, not local.
    /// </summary>
    private static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };
}
