/*
 * Incident grouping modes: per source, per site or per rule.
 */
namespace Cyrerix.Models;

public enum IncidentGrouping
{
    PerSource = 0,
    PerSite = 1,
    PerRule = 2,
}
