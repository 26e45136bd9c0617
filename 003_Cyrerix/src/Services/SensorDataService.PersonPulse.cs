/*
 * Looks up a person's pulse-tracker sensor within one tenant and returns its id and token, or
 * null.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

public partial class SensorDataService
{
    public async Task<PersonPulseSensor?> GetPersonPulseSensorAsync(int personId, int tenantId)
    {
        // Each call opens its own context, disposed when the method returns.
        using var db = await _dbFactory.CreateDbContextAsync();
        // The tenant check sits inside the filter, so a person outside the tenant gives null; if
        // several sensors match, ordering by Id picks the lowest.
        return await db.Sensors
            .AsNoTracking()
            .Where(s => s.PersonId == personId && s.Type == SensorType.PulseTracker &&
                        db.Persons.Any(p => p.Id == personId && p.TenantId == tenantId))
            .OrderBy(s => s.Id)
            .Select(s => new PersonPulseSensor(s.Id, s.Token))
            .FirstOrDefaultAsync();
    }
}
