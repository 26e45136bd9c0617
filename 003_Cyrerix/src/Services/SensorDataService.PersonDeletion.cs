/*
 * Deletes a tenant's person in one transaction, first unlinking incidents that point at the person
 * or their sensors, then notifies incident listeners and evicts the person's and sensors' cache
 * entries.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    public async Task DeletePersonAsync(int id, int tenantId)
    {
        using var db = await _dbFactory.CreateDbContextAsync();
        var person = await db.Persons.FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
        // An unknown id, or a person from another tenant, returns quietly without changing
        // anything.
        if (person == null) return;

        // Sensor ids and tokens are read before the delete so the caches can still be cleared
        // afterwards.
        var trackerInfo = await db.Sensors
            .Where(s => s.PersonId == id)
            .Select(s => new { s.Id, s.Token })
            .ToListAsync();

        await using var tx = await db.Database.BeginTransactionAsync();

        // These bulk updates null the links and keep the incidents.
        await db.Incidents
            .Where(i => i.PersonId == id)
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.PersonId, (int?)null));

        var trackerIds = trackerInfo.Select(t => t.Id).ToList();
        await db.Incidents
            .Where(i => i.SensorId != null && trackerIds.Contains(i.SensorId.Value))
            .ExecuteUpdateAsync(s => s.SetProperty(i => i.SensorId, (int?)null));

        db.Persons.Remove(person);
        await db.SaveChangesAsync();

        await tx.CommitAsync();

        if (_incidentUpdates != null) await _incidentUpdates.NotifyAsync(tenantId);

        // Caches are cleared only after the commit, so an exception earlier leaves them untouched.
        _tokenCache.Remove(person.Token);
        foreach (var t in trackerInfo)
        {
            _sensorCache.Invalidate(t.Id);
            _tokenCache.Remove(t.Token);
        }
    }
}
