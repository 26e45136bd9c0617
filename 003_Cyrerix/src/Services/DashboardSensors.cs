namespace Cyrerix.Services;

using Cyrerix.Models;

/// <summary>
/// Picks the dashboard's per-card sensor subset (<see cref="Pick"/>). Pure; no I/O, no clock reads.
/// </summary>
public static class DashboardSensors
{
    /// <summary>Maximum sensors shown inline per place card before folding into "+N".</summary>
    public const int MaxPerPlace = 6;

    /// <summary>
    /// A card's sensors, problems-first. <c>Status</c> reads the persisted field — no state is
    /// recomputed here.
    /// </summary>
    public static (List<Sensor> Shown, int Hidden) Pick(ICollection<Sensor> sensors, int max = MaxPerPlace)
    {
        // Sorting by Id first gives a stable order, so a card at or under the limit keeps every
        // sensor in id order with nothing hidden.
        List<Sensor> ordered = sensors.OrderBy(s => s.Id).ToList();
        if (ordered.Count <= max)
        {
            return (ordered, 0);
        }

        // Offline, then Alarm, win the slots, with ties broken by Id, and the kept set is
        // re-sorted by Id. With 9 sensors and max 6, 3 are hidden.
        List<Sensor> shown = ordered
            .OrderBy(s => Rank(s.Status))
            .ThenBy(s => s.Id)
            .Take(max)
            .OrderBy(s => s.Id)
            .ToList();
        return (shown, ordered.Count - shown.Count);
    }

    /// <summary>Problem states surface first: Offline, then Alarm, then the rest.</summary>
    static int Rank(SensorStatus status) => status switch
    {
        Models.SensorStatus.Offline => 0,
        Models.SensorStatus.Warning => 1,
        _ => 2,
    };
}
