using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// What the output tiles page does to a catalogue, kept here so the grouping and
/// the bulk selection can be tested without a Razor render.
/// </summary>
public static class OutputGrouping
{
    /// <summary>The group for outputs with no zone or whose zone was removed. Its
    /// own name, so an output that belongs to no zone is not mistaken for one that
    /// still does.</summary>
    public const string NoZoneTitle = "No zone";

    /// <summary>Splits outputs by zone, in the zone tree's order.</summary>
    /// <remarks>
    /// Empty zones are dropped rather than shown empty — an output zone with no
    /// outputs in it is noise on a feed that is already selective. With no zones
    /// at all the catalogue comes back as one untitled group, so a flat set of
    /// outputs does not begin with a heading.
    /// </remarks>
    public static List<OutputGroup> Group(IReadOnlyList<Sensor> outputs, IReadOnlyCollection<Zone> zones)
    {
        var known = zones.Select(z => z.Id).ToHashSet();
        // When no output points at an existing zone (including no zones at all, or no outputs),
        // the result is one group with a null title and id holding every output. An empty output
        // list still yields that one group, not an empty result.
        if (!outputs.Any(o => o.ZoneId is { } id && known.Contains(id)))
            return [new OutputGroup(null, null, outputs.ToList())];

        var groups = new List<OutputGroup>();
        // Groups follow Flatten's order, and a zone with no outputs adds nothing.
        foreach (var (zone, _) in ZoneService.Flatten(zones, false))
        {
            // Every output is scanned once per zone, so the cost grows with zones × outputs.
            var inZone = outputs.Where(o => o.ZoneId == zone.Id).ToList();
            if (inZone.Count > 0) groups.Add(new OutputGroup(zone.Name, zone.Id, inZone));
        }
        // Outputs with a null ZoneId and outputs whose zone is no longer present both land here,
        // and this group always comes last.
        var orphaned = outputs.Where(o => o.ZoneId is not { } id || !known.Contains(id)).ToList();
        // This group is omitted when every output sits in a known zone.
        if (orphaned.Count > 0) groups.Add(new OutputGroup(NoZoneTitle, null, orphaned));
        return groups;
    }

    /// <summary>The outputs a bulk command addresses — those whose catalogue entry
    /// supports it, leaving out sensitive ones unless the operator may operate
    /// them.</summary>
    public static List<Sensor> BulkTargets(IEnumerable<Sensor> outputs, string command, bool canOperateSensitive) =>
        outputs.Where(o => OutputCatalog.Resolve(o.Type, o.OutputJson) is { } r
            && r.Supports(command) && (!r.Sensitive || canOperateSensitive)).ToList();

    /// <summary>Partial-failure summary for a bulk notice, capped rather than
    /// listed in full: a zone of thirty switches otherwise buries its own feed.</summary>
    public static string FailureSummary(IReadOnlyList<string> failures) =>
        $"{failures.Count} not delivered — {string.Join("; ", failures.Take(3))}{(failures.Count > 3 ? "…" : "")}";

    /// <summary>Whether a bulk selection would act on any sensitive output, which
    /// switches its confirmation to the stronger one.</summary>
    public static bool AnySensitive(IEnumerable<Sensor> outputs) =>
        outputs.Any(o => OutputCatalog.Resolve(o.Type, o.OutputJson)?.Sensitive == true);
}

/// <summary>One zone's outputs. <c>ZoneId</c> is null for the no-zone group and
/// for the single untitled group, which are the ones a zone button must not
/// appear on.</summary>
public sealed record OutputGroup(string Title, int? ZoneId, List<Sensor> Items);
