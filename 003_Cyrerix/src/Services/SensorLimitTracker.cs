/*
 * Tracks, for each sensor id, whether its last reading sat above the high limit, below the low
 * limit or inside, and reports only transitions between these states. One dictionary holds that
 * state, and every access goes through a single lock. Hysteresis keeps a sensor flagged until the
 * reading returns past the limit by that margin. SensorListView filters rows by status name,
 * category and a case-insensitive name substring, then sorts them by a named column.
 */
using Cyrerix.Models;

namespace Cyrerix.Services;

public readonly record struct LimitChange(
    LimitChangeKind Kind, LimitSide Side = LimitSide.High, double? Limit = null)
{
    public static LimitChange None => default;

    public string DirectionName => Side == LimitSide.High ? "high" : "low";
}

public sealed class SensorLimitTracker
{
    private enum Side : byte { Inside, High, Low }
    private readonly Dictionary<int, Side> _last = new();
    private readonly object _gate = new();

    public LimitChange Observe(int sensorId, double value,
        double? high, double? low, double hysteresis = 0)
    {
        lock (_gate)
        {
            // With no limits set, the stored state is cleared, so once a limit is added again the
            // sensor starts fresh and no stale restore is reported.
            if (high is null && low is null) { _last.Remove(sensorId); return LimitChange.None; }
            // NaN or infinite readings report nothing and leave the stored side unchanged.
            if (!double.IsFinite(value)) return LimitChange.None;
            bool hadPrev = _last.TryGetValue(sensorId, out var prev);
            double h = double.IsFinite(hysteresis) && hysteresis > 0 ? hysteresis : 0;
            // Example with high 50 and hysteresis 2: 51 gives High; 49 stays High because 49 > 48;
            // 47 falls Inside and yields Restored high.
            Side now = high is not null && value > high.Value ? Side.High
                : low is not null && value < low.Value ? Side.Low
                : hadPrev && prev == Side.High && high is not null && value > high.Value - h ? Side.High
                : hadPrev && prev == Side.Low && low is not null && value < low.Value + h ? Side.Low
                : Side.Inside;
            _last[sensorId] = now;
            if (hadPrev && prev == now) return LimitChange.None;
            // A jump straight from High to Low reports only the new Exceeded, not a Restored.
            if (now != Side.Inside)
                return new(LimitChangeKind.Exceeded,
                    now == Side.High ? LimitSide.High : LimitSide.Low,
                    now == Side.High ? high : low);
            // A first reading inside the limits reports nothing.
            if (!hadPrev || prev == Side.Inside) return LimitChange.None;
            return prev == Side.High
                ? new(LimitChangeKind.Restored, LimitSide.High, high)
                : new(LimitChangeKind.Restored, LimitSide.Low, low);
        }
    }

    public void Forget(int sensorId) { lock (_gate) _last.Remove(sensorId); }
}

public static class SensorListView
{
    public static List<SensorListRow> Build(
        IEnumerable<SensorListRow> rows, IReadOnlyCollection<string> statuses,
        IReadOnlyCollection<SensorCategory> categories, string? name,
        string sortColumn, bool ascending)
    {
        // An empty status or category collection applies no filter; status is matched by its enum
        // name.
        var q = rows
            .Where(s => statuses.Count == 0 || statuses.Contains(s.Status.ToString()))
            .Where(s => categories.Count == 0 || categories.Contains(SensorMeta.GetCategory(s.Type)))
            .Where(s => string.IsNullOrEmpty(name) || s.Name.Contains(name, StringComparison.OrdinalIgnoreCase));

        // An unrecognised column keeps the filtered input order, and OrderBy is stable, so tied
        // rows also keep input order.
        IEnumerable<SensorListRow> sorted = sortColumn switch
        {
            "Name" => ascending ? q.OrderBy(s => s.Name) : q.OrderByDescending(s => s.Name),
            "Site" => ascending ? q.OrderBy(s => s.SiteName) : q.OrderByDescending(s => s.SiteName),
            "Type" => ascending ? q.OrderBy(s => s.Type) : q.OrderByDescending(s => s.Type),
            "Status" => ascending ? q.OrderBy(s => s.Status) : q.OrderByDescending(s => s.Status),
            "LastSeen" => ascending ? q.OrderBy(s => s.LastSeen) : q.OrderByDescending(s => s.LastSeen),
            _ => q
        };
        return sorted.ToList();
    }
}
