namespace Cyrerix.Services;

using System.Collections.Concurrent;
using Cyrerix.Data;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Models;

/// Cache from sensor-ingest token to the id and tenant a value belongs to.
/// Inbound tokens are sensor identifiers, so values cannot enter without one;
/// holding (id, tenant) keeps the tenant inherited from the token.
public sealed class SensorCache
{
    /// Everything sensor-surface code needs to know: the sensor itself plus
    /// its tenant.
    public sealed record Entry(
        int Id, Guid Token, string Name, SensorType Type,
        int? SiteId, int TenantId, int? PersonId, string Unit, bool MonitorUptime,
        int? DeviceId = null, OutputSpec? Output = null,
        DetectionSpec? Detection = null,
        double? HighLimit = null, double? LowLimit = null,
        double? LimitHysteresis = null)
    {
        /// What this sensor measures and how — `Cyrerix.Models.OutputCatalog`
        /// resolved against the stored spec.
        public ResolvedOutput ResolvedOutput => OutputCatalog.Resolve(Type, Output);

        /// <summary>
        /// Tenant is passed in rather than read from the sensor because it comes from the owning
        /// site or person.
        /// </summary>
        public static Entry For(Sensor s, int tenantId) => new(
            s.Id, s.Token, s.Name, s.Type, s.SiteId, tenantId, s.PersonId, s.Unit,
            s.MonitorUptime, s.DeviceId, OutputSpec.Parse(s.OutputJson),
            DetectionSpec.Parse(s.DetectionJson),
            s.HighLimit, s.LowLimit, s.LimitHysteresis);
    }

    private readonly ConcurrentDictionary<Guid, Entry> _byToken = new();
    private readonly ConcurrentDictionary<int, Entry> _byId = new();
    /// deviceId → sensor ids. Lets callers ask "is anything still
    /// monitoring this device?" without scanning the cache.
    private readonly ConcurrentDictionary<int, ConcurrentDictionary<int, byte>> _byDevice = new();

    public void Register(Entry entry)
    {
        // Re-registration (a sensor edit) must not strand the old token mapping
        // or the old device index entry.
        if (_byId.TryGetValue(entry.Id, out var old))
        {
            // An unchanged token is left alone, since the write below overwrites the same key;
            // removing it would briefly make the sensor unreachable by token.
            if (old.Token != entry.Token) _byToken.TryRemove(old.Token, out _);
            // Only a changed device is cleaned up; re-adding to the same device below is a no-op
            // because TryAdd keeps the existing key.
            if (old.DeviceId is { } prevDevice && prevDevice != entry.DeviceId)
                RemoveFromDevice(prevDevice, entry.Id);
        }
        // Both indexes share one Entry instance, so token and id lookups see the same snapshot.
        _byToken[entry.Token] = entry;
        _byId[entry.Id] = entry;
        if (entry.DeviceId is { } deviceId)
            _byDevice.GetOrAdd(deviceId, _ => new()).TryAdd(entry.Id, 0);
    }

    /// Drop every cached sensor of a site and return the dropped entries.
    public IReadOnlyList<Entry> InvalidateSite(int siteId)
    {
        // The list is materialised before invalidating so removal does not run while the
        // dictionary is being enumerated.
        var removed = _byId.Values.Where(e => e.SiteId == siteId).ToList();
        foreach (var e in removed) Invalidate(e.Id);
        return removed;
    }

    /// Drop a sensor from all three indexes — called on delete so later
    /// values fail the gate instead of fanning out to a missing sensor.
    public void Invalidate(int sensorId)
    {
        if (_byId.TryRemove(sensorId, out var entry))
        {
            _byToken.TryRemove(entry.Token, out _);
            // Empty per-device sets are kept, so ForDevice can return an empty list for a device
            // that once had sensors.
            if (entry.DeviceId is { } deviceId) RemoveFromDevice(deviceId, sensorId);
        }
    }

    private void RemoveFromDevice(int deviceId, int sensorId)
    {
        if (_byDevice.TryGetValue(deviceId, out var ids)) ids.TryRemove(sensorId, out _);
    }

    public Entry? GetByToken(Guid token) => _byToken.TryGetValue(token, out var e) ? e : null;

    /// Every sensor currently known.
    public IReadOnlyCollection<Entry> All => _byId.Values.ToList();

    /// Current cache state for a sensor.
    public Entry? GetById(int id) => _byId.TryGetValue(id, out var e) ? e : null;

    /// Every sensor monitored by the device, across tenants.
    public IReadOnlyList<Entry> ForDevice(int deviceId)
    {
        if (!_byDevice.TryGetValue(deviceId, out var ids)) return [];
        // The DeviceId check filters out a sensor moved to another device by a concurrent Register
        // after this id set was read; GetById also drops ids already invalidated.
        return ids.Keys.Select(GetById).OfType<Entry>().Where(e => e.DeviceId == deviceId).ToList();
    }

    /// The sensors of the same tenant on the same device, including the sensor
    /// itself; just the sensor when it has no device, empty when unknown.
    public IReadOnlyList<Entry> Siblings(int sensorId)
    {
        var self = GetById(sensorId);
        if (self is null) return [];
        // Without a device the sensor is its own only sibling, matching the contract above.
        return self.DeviceId is { } deviceId
            ? ForDevice(deviceId).Where(e => e.TenantId == self.TenantId).ToList()
            : [self];
    }

    /// Build from persisted state at startup so values for sensors that
    /// existed before a restart still land. Tenant comes from the relation
    /// chain sensor → site/person → tenant.
    public async Task LoadAsync(IDbContextFactory<ApplicationDbContext> dbFactory)
    {
        using var db = await dbFactory.CreateDbContextAsync();
        // Sensors with an empty token are skipped because every inbound value is keyed by token
        // and an empty one could never be matched.
        var sitePairs = await db.Sensors
            .Where(s => s.SiteId != null && s.Token != Guid.Empty)
            .Select(s => new
            {
                s.Id, s.Token, s.Name, s.Type, s.SiteId, TenantId = s.Site!.TenantId,
                s.PersonId, s.Unit, s.MonitorUptime, s.DeviceId, s.OutputJson, s.DetectionJson,
                s.HighLimit, s.LowLimit, s.LimitHysteresis,
            })
            .ToListAsync();
        foreach (var p in sitePairs)
            Register(new Entry(
                p.Id, p.Token, p.Name, p.Type, p.SiteId, p.TenantId, p.PersonId,
                p.Unit, p.MonitorUptime, p.DeviceId, OutputSpec.Parse(p.OutputJson),
                DetectionSpec.Parse(p.DetectionJson),
                p.HighLimit, p.LowLimit, p.LimitHysteresis));
        // Person-owned sensors are loaded only when they are distress buttons, and without device,
        // output, detection or limits; a sensor with both a site and a person is registered twice
        // and this second entry wins, taking the person's tenant.
        var personPairs = await db.Sensors
            .Where(s => s.PersonId != null && s.Type == SensorType.PanicButton && s.Token != Guid.Empty)
            .Select(s => new { s.Id, s.Token, s.Name, s.Type, s.SiteId, TenantId = s.Person!.TenantId, s.PersonId, s.Unit, s.MonitorUptime })
            .ToListAsync();
        foreach (var p in personPairs)
            Register(new Entry(
                p.Id, p.Token, p.Name, p.Type, p.SiteId, p.TenantId, p.PersonId, p.Unit, p.MonitorUptime));
    }
}
