using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// Person presence events.
/// </summary>
public partial class SensorDataService
{
    /// <summary>
    /// Records a person presence reading (the badge-reader path): stamps
    /// the person's last-seen, applies the presence mapping, and appends a
    /// sensor reading carrying the event's position when the person has a
    /// presence sensor.
    /// </summary>
    public async Task<SensorReading> AddPersonEventAsync(int personId, PersonEventType eventType, double? lat, double? lng)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An unknown id throws before anything is written.
        var person = await db.Persons.FindAsync(personId) ?? throw new InvalidOperationException("Person not found");
        person.LastSeen = DateTime.UtcNow;
        // Pulse off: last-seen ticks, status untouched.
        if (person.PulseEnabled)
            person.Status = eventType == PersonEventType.PanicAlarm
                ? PersonStatus.PanicAlarm : PersonStatus.Online;
        // A missing coordinate leaves the stored last position unchanged, but the reading below
        // records the nulls as given.
        if (lat.HasValue) person.LastLatitude = lat;
        if (lng.HasValue) person.LastLongitude = lng;

        // Only the first presence sensor linked to the person is updated; the cast compares enum
        // values as integers.
        var sensor = await db.Sensors.FirstOrDefaultAsync(s => s.PersonId == personId && (int)s.Type == (int)SensorType.PulseTracker);
        SensorReading? reading = null;
        if (sensor != null)
        {
            reading = new SensorReading
            {
                SensorId = sensor.Id,
                Value = (int)eventType,
                Latitude = lat,
                Longitude = lng,
                Timestamp = DateTime.UtcNow
            };
            db.SensorReadings.Add(reading);
            sensor.LastSeen = DateTime.UtcNow;
            sensor.CurrentValue = reading.Value;
            sensor.Status = eventType == PersonEventType.PanicAlarm ? SensorStatus.Warning : SensorStatus.Online;
        }
        // Person and sensor changes and the new reading commit together in one save.
        await db.SaveChangesAsync();
        // With no presence sensor, a detached reading with SensorId 0 is returned and never saved,
        // so callers always get a non-null result carrying the event value.
        return reading ?? new SensorReading { SensorId = 0, Value = (int)eventType };
    }
}
