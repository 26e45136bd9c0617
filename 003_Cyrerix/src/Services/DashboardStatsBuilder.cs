using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Folds the dashboard's loaded collections and live quantities into <see cref="DashboardStats"/>.
/// Pure: no I/O, no clock reads, no EF.
/// </summary>
public static class DashboardStatsBuilder
{
    /// <summary>Active-incident breakdown + latest incident; a missing breakdown
    /// contributes zeros.</summary>
    public static DashboardStats Build(
        IReadOnlyCollection<Site> sites,
        IReadOnlyCollection<Person> persons,
        OngoingIncidentBreakdown incidents,
        DateTime? lastIncidentAt)
    {
        // Sensor counts are derived from the already-loaded graph (no extra queries).
        List<Sensor> allSensors = sites.SelectMany(s => s.Sensors).ToList();

        // Online counts only Active and offline only Offline, so sensors in Alarm or any other
        // status fall in neither and the two need not add up to TotalSensors. A null breakdown
        // yields zero for both incident totals.
        return new DashboardStats
        {
            TotalSites = sites.Count,
            TotalSensors = allSensors.Count,
            OnlineSensors = allSensors.Count(s => s.Status == SensorStatus.Online),
            OfflineSensors = allSensors.Count(s => s.Status == SensorStatus.Offline),
            TotalPersons = persons.Count,
            PersonsOnline = persons.Count(p => p.Status == PersonStatus.Online),
            PersonsWithAlarm = persons.Count(p => p.Status == PersonStatus.PanicAlarm),
            ActiveSiteIncidents = incidents?.SiteTotal ?? 0,
            ActivePersonIncidents = incidents?.PersonTotal ?? 0,
            LastIncidentAt = lastIncidentAt,
        };
    }
}
