/*
 * Checks and stores the output configuration of a sensor, and sums ongoing incident counts by site
 * and by person. UpdateOutputSpecAsync runs its checks in a fixed order before writing anything.
 * The custom MQTT topics are checked for syntax first, before any database work. Next come the
 * tenant-scoped sensor lookup, topic uniqueness across the tenant's other sensors, and then the
 * HTTP settings. Only after all checks pass is the JSON saved and the sensor registered in the
 * cache.
 */
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Devices;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    /// <summary>
    /// Updates the output configuration of a sensor.
    /// </summary>
    public async Task UpdateOutputSpecAsync(int sensorId, int tenantId, OutputSpec spec)
    {
        // Both topics go to the validator even when Mqtt is absent and they are null. The first
        // error message it returns is thrown.
        foreach (var topic in new[] { spec.Mqtt?.CommandTopic, spec.Mqtt?.StateTopic })
        {
            if (MqttCommandCodec.ValidateCustomTopic(topic) is { } err)
                throw new ArgumentException(err);
        }

        using var db = await _dbFactory.CreateDbContextAsync();
        // Filtering by tenant makes a sensor of another tenant look the same as a missing one.
        var sensor = await db.Sensors.FirstOrDefaultAsync(s =>
            s.Id == sensorId && s.Site.TenantId == tenantId)
            ?? throw new UnauthorizedAccessException("Sensor not found.");

        // Only the name and raw JSON are loaded, because the topics live inside the JSON and are
        // compared in memory.
        var topics = await db.Sensors
            .Where(s => s.Id != sensorId && s.Site.TenantId == tenantId && s.OutputJson != null)
            .Select(s => new { s.Name, s.OutputJson })
            .ToListAsync();
        foreach (var topic in new[] { spec.Mqtt?.CommandTopic, spec.Mqtt?.StateTopic })
        {
            if (string.IsNullOrEmpty(topic)) continue;
            // A topic clashes if it equals either the command or the state topic of another
            // sensor. Entries whose JSON parses to no MQTT section never match.
            var taken = topics.FirstOrDefault(o =>
                OutputSpec.Parse(o.OutputJson)?.Mqtt is { } m && (m.CommandTopic == topic || m.StateTopic == topic));
            if (taken is not null)
                throw new ArgumentException($"The topic {topic} is already used by {taken.Name}.");
        }

        if (spec.Http is { } http)
        {
            // Errors are collected rather than thrown one by one, so a single message joined with
            // spaces reports every HTTP problem.
            var errors = new List<string>();
            if (sensor.DeviceId is not null)
                errors.Add("An output of a device is controlled through its device; it cannot also be called over HTTP.");
            // If the catalog resolves nothing for this sensor type and spec, the template is
            // checked against an empty command list.
            errors.AddRange(OutputHttpTemplate.Validate(http,
                OutputCatalog.Resolve(sensor.Type, spec)?.Commands ?? []));
            if (!OutputStatePath.IsValid(http.State?.JsonPath))
                errors.Add("The status path is not valid.");
            // The relay must belong to the same tenant and be an HttpRelay coordinator. This is
            // checked only when a RelayId is set.
            if (http.RelayId is { } relayId
                && !await db.Coordinators.AnyAsync(c => c.Id == relayId && c.TenantId == tenantId
                    && c.Kind == CoordinatorKind.HttpRelay))
                errors.Add("The relay was not found.");
            if (errors.Count > 0)
                throw new ArgumentException(string.Join(" ", errors));
        }

        // The cache is updated only after the save succeeds, so a failed save leaves the cache
        // unchanged.
        sensor.OutputJson = spec.ToJson();
        await db.SaveChangesAsync();
        RegisterInCache(sensor, tenantId);
    }
}

/// <summary>
/// Ongoing incidents, counted by the site and the person they concern.
/// </summary>
public sealed class OngoingIncidentBreakdown
{
    /// <summary>
    /// Built from an empty sequence, so both dictionaries are empty and every total is zero.
    /// </summary>
    public static readonly OngoingIncidentBreakdown Empty = From([]);

    public IReadOnlyDictionary<int, int> BySite { get; private init; } = new Dictionary<int, int>();
    public IReadOnlyDictionary<int, int> ByPerson { get; private init; } = new Dictionary<int, int>();
    public int SiteTotal { get; private init; }
    public int PersonTotal { get; private init; }
    public int Total { get; private init; }

    public static OngoingIncidentBreakdown From(IEnumerable<(int? SiteId, int? PersonId, int Count)> groups)
    {
        var bySite = new Dictionary<int, int>();
        var byPerson = new Dictionary<int, int>();
        int siteTotal = 0, personTotal = 0, total = 0;
        // Example: groups (3,null,2), (3,7,1) and (null,null,4) give BySite {3:3}, ByPerson {7:1},
        // SiteTotal 3, PersonTotal 1 and Total 3. A group with both ids is added to both totals
        // but only once to Total.
        foreach (var (siteId, personId, count) in groups)
        {
            if (siteId is null && personId is null)
                continue; // concerns neither a site nor a person; not counted
            total += count;
            if (siteId is { } s)
            {
                // GetValueOrDefault returns 0 on the first sighting, so repeated ids accumulate.
                bySite[s] = bySite.GetValueOrDefault(s) + count;
                siteTotal += count;
            }
            if (personId is { } p)
            {
                byPerson[p] = byPerson.GetValueOrDefault(p) + count;
                personTotal += count;
            }
        }
        return new OngoingIncidentBreakdown { BySite = bySite, ByPerson = byPerson, SiteTotal = siteTotal, PersonTotal = personTotal, Total = total };
    }
}
