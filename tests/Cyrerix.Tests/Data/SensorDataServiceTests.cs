/*
 * Checks the SensorDataService queries behind the sites, dashboard, sensors, incidents, event log
 * and readings pages against a real SQLite database. Each test builds its own data set through
 * DataServiceHost, usually two tenants from TwoTenantsAsync, then asserts exact ids, names, counts
 * and orders. In every case the first tenant's rows must not include the second tenant's, and
 * calls with the wrong tenant id must find or change nothing.
 */
using Cyrerix.Models;
using Cyrerix.Services;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Tests.Data;

/// <summary>
/// The queries the main pages rest on, through the SensorDataService over a real SQLite file.
/// Every case seeds a second tenant whose rows must never show.
/// </summary>
public sealed class SensorDataServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance of the class for each test, so each test gets a fresh database
    /// that Dispose deletes.
    /// </summary>
    private readonly DataServiceHost _host = new();
    private SensorDataService Data => _host.Data;

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task SitesPageSummariesAndCreateDeleteStayInTheTenant()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        var depot = await Data.CreateSiteAsync(new Site { Name = "Depot", Description = "d", TenantId = a });
        await Data.CreateSiteAsync(new Site { Name = "Office", TenantId = a });
        var rival = await Data.CreateSiteAsync(new Site { Name = "Rival", TenantId = b });
        var temp = await _host.SensorAsync(a, depot, "Temp");
        await _host.SensorAsync(a, depot, "Door", SensorType.Motion, "");
        await _host.SensorAsync(b, rival, "Theirs");
        // A distinct time five minutes ahead lets LastSeen be compared for exact equality with the
        // value stored here.
        var seen = DateTime.UtcNow.AddMinutes(5);
        await Data.SetCurrentValueNowAsync(temp.Id, 21.5, seen);
        await Data.AddReadingAsync(temp.Id, 21.5);

        // A sensor cannot be put into another tenant's site.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => _host.SensorAsync(a, rival, "Sneak"));

        var summaries = (await Data.GetSiteSummariesAsync(a)).OrderBy(s => s.Name).ToList();
        Assert.Equal(["Depot", "Office"], summaries.Select(s => s.Name));
        var d = summaries[0];
        // Depot has 2 sensors: Temp, which has a current value, counts as online, and Door, which
        // has none, counts as a problem; none is unknown.
        Assert.Equal((2, 1, 1, 0, "d"), (d.SensorCount, d.OnlineSensors, d.ProblemSensors, d.UnknownSensors, d.Description));
        Assert.Equal(seen, d.LastSeen);
        // Office has no sensors, so its count is zero and it has no last-seen time.
        Assert.Equal((0, (DateTime?)null), (summaries[1].SensorCount, summaries[1].LastSeen));

        // Deleting keeps the incident (detached) and takes the site's sensors; another tenant's
        // site id is ignored.
        var rule = await Data.CreateRuleAsync(new Rule { TenantId = a, Name = "R" });
        // Nor can a rule, new or saved.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Data.CreateRuleAsync(new Rule { TenantId = a, Name = "S", SiteId = rival.Id }));
        // Moving an already saved rule to the other tenant's site is refused on update.
        rule.SiteId = rival.Id;
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Data.UpdateRuleAsync(rule));
        var incident = await _host.AddAsync(new Incident
        {
            TenantId = a, RuleId = rule.Id, SiteId = depot.Id, SensorId = temp.Id, Title = "t", SourceIdsJson = "[]",
        });
        await Data.DeleteSiteAsync(rival.Id, a);
        await Data.DeleteSiteAsync(depot.Id, a);
        Assert.Equal(["Office"], (await Data.GetSiteSummariesAsync(a)).Select(s => s.Name));
        Assert.Equal(["Rival"], (await Data.GetSiteSummariesAsync(b)).Select(s => s.Name));
        await using var db = _host.Db();
        // Deleting Depot removed Temp and Door, so only b's sensor is left.
        Assert.Equal(["Theirs"], await db.Sensors.Select(s => s.Name).ToListAsync());
        // Temp's readings are removed along with it.
        Assert.Empty(db.SensorReadings);
        var kept = await db.Incidents.SingleAsync(i => i.Id == incident.Id);
        Assert.Null(kept.SiteId);
        Assert.Null(kept.SensorId);
    }

    [Fact]
    public async Task DashboardAndSensorListCountOnlyTheTenantsRows()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        var depot = await Data.CreateSiteAsync(new Site { Name = "Depot", TenantId = a });
        var rival = await Data.CreateSiteAsync(new Site { Name = "Rival", TenantId = b });
        var temp = await _host.SensorAsync(a, depot, "Temp");
        await _host.SensorAsync(a, depot, "Door", SensorType.Motion, "");
        await _host.SensorAsync(b, rival, "Theirs");
        // Temp's value of 4 lies between the two limits set on the next line, and row 681 shows
        // the sensor online.
        await Data.SetCurrentValueNowAsync(temp.Id, 4, DateTime.UtcNow);
        await Data.UpdateSensorLimitsAsync(temp.Id, a, 8, 2);
        var ann = await Data.CreatePersonAsync(new Person { Name = "Ann", TenantId = a });

        // Before any incident exists, the dashboard shows zero counts and no last incident time.
        var empty = await Data.GetDashboardIncidentsAsync(a);
        Assert.Equal((0, 0, (DateTime?)null), (empty.Counts.Total, empty.Recent.Count, empty.LastIncidentAt));

        var ruleA = await Data.CreateRuleAsync(new Rule { TenantId = a, Name = "RA" });
        var ruleB = await Data.CreateRuleAsync(new Rule { TenantId = b, Name = "RB" });
        var now = DateTime.UtcNow;
        var high = await _host.IncidentAsync(a, ruleA.Id, now.AddMinutes(-10), IncidentSeverity.High, depot.Id);
        var low = await _host.IncidentAsync(a, ruleA.Id, now.AddMinutes(-1), IncidentSeverity.Low, depot.Id, domain: "Fire");
        var person = await _host.IncidentAsync(a, ruleA.Id, now.AddMinutes(-5), IncidentSeverity.Medium, personId: ann.Id);
        // This incident is resolved, so it counts toward LastIncidentAt but not toward the totals.
        var latest = await _host.IncidentAsync(a, ruleA.Id, now, IncidentSeverity.Critical, depot.Id, status: IncidentStatus.Resolved);
        var theirs = await _host.IncidentAsync(b, ruleB.Id, now, IncidentSeverity.Critical, rival.Id);

        var dash = await Data.GetDashboardIncidentsAsync(a);
        // Ongoing incidents for a: high and low on Depot, and person on Ann, so 3 in all, 2 on
        // sites, 1 on a person and 2 on Depot; b's incident is not counted.
        Assert.Equal((3, 2, 1, 2), (dash.Counts.Total, dash.Counts.SiteTotal, dash.Counts.PersonTotal, dash.Counts.BySite[depot.Id]));
        Assert.Equal([high.Id, person.Id, low.Id], dash.Recent.Select(i => i.Id));
        // Site incidents use the site name as their source, and the person incident uses the
        // PersonName the host stored.
        Assert.Equal(["Depot", "recorded", "Depot"], dash.Recent.Select(i => i.SourceName));

        var stats = await Data.GetDashboardStatsAsync(a);
        // In order: 1 site, 2 sensors, Temp online, Door offline, Ann as the one person, 2 active
        // site incidents and 1 active person incident.
        Assert.Equal((1, 2, 1, 1, 1, 2, 1), (stats.TotalSites, stats.TotalSensors, stats.OnlineSensors, stats.OfflineSensors,
            stats.TotalPersons, stats.ActiveSiteIncidents, stats.ActivePersonIncidents));
        // LastIncidentAt is the newest trigger time, even though that incident is resolved.
        Assert.Equal(latest.TriggeredAt, stats.LastIncidentAt);

        // The sensor list holds the site sensors only (not the person's tag), with their site.
        var rows = (await Data.GetSensorListRowsAsync(a)).OrderBy(r => r.Name).ToList();
        Assert.Equal(["Door", "Temp"], rows.Select(r => r.Name));
        Assert.All(rows, r => Assert.Equal("Depot", r.SiteName));
        Assert.Equal((false, true, SensorStatus.Online), (rows[0].HasLimits, rows[1].HasLimits, rows[1].Status));

        // Resolving from the dashboard touches only the tenant's own incidents.
        await Data.ResolveIncidentByIdAsync(theirs.Id, a, "user");
        // Four ids are passed in, but only a's three are resolved, which is the count returned.
        Assert.Equal(3, await Data.ResolveIncidentsAsync([high.Id, low.Id, person.Id, theirs.Id], a, "user"));
        var after = await Data.GetDashboardIncidentsAsync(a);
        // After resolving, no ongoing incidents remain, but LastIncidentAt still comes from the
        // resolved latest incident.
        Assert.Equal((0, (DateTime?)latest.TriggeredAt), (after.Counts.Total, after.LastIncidentAt));
        Assert.Equal(1, (await Data.GetDashboardIncidentsAsync(b)).Counts.Total);
    }

    [Fact]
    public async Task IncidentPagesReadOneTenantsIncidentTimelineAndList()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        var depot = await Data.CreateSiteAsync(new Site { Name = "Depot", TenantId = a });
        var office = await Data.CreateSiteAsync(new Site { Name = "Office", TenantId = a });
        var rival = await Data.CreateSiteAsync(new Site { Name = "Rival", TenantId = b });
        var door = await _host.SensorAsync(a, depot, "Door", SensorType.Motion, "");
        var hall = await _host.SensorAsync(a, depot, "Hall", SensorType.Motion, "");
        var elsewhere = await _host.SensorAsync(a, office, "Elsewhere", SensorType.Motion, "");
        var ruleA = await Data.CreateRuleAsync(new Rule { TenantId = a, Name = "RA" });
        var ruleB = await Data.CreateRuleAsync(new Rule { TenantId = b, Name = "RB" });
        var t = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var incident = await _host.IncidentAsync(a, ruleA.Id, t, IncidentSeverity.High, depot.Id, status: IncidentStatus.Resolved);
        // LastEventAt is set directly in the database to t + 2 min; this sets the end of the
        // timeline window.
        await using (var db = _host.Db())
            await db.Incidents.Where(i => i.Id == incident.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(i => i.LastEventAt, t.AddMinutes(2)));
        var ongoing = await _host.IncidentAsync(a, ruleA.Id, t.AddHours(1), IncidentSeverity.Low, office.Id);
        var ann = await Data.CreatePersonAsync(new Person { Name = "Ann", TenantId = a });
        var personal = await _host.IncidentAsync(a, ruleA.Id, t, IncidentSeverity.Low, personId: ann.Id, status: IncidentStatus.Resolved);
        await _host.IncidentAsync(b, ruleB.Id, t, IncidentSeverity.Critical, rival.Id);

        async Task<int> Event(int tenant, int? sensorId, DateTime at, string domain = "Intrusion", int? personId = null)
        {
            var ev = new NormalizedEvent { TenantId = tenant, SensorId = sensorId, PersonId = personId, Timestamp = at, Domain = domain, SourceName = "s" };
            await Data.StoreNormalizedEventAsync(ev);
            return ev.Id;
        }
        // The timeline window runs from 30 s before TriggeredAt to 5 min after LastEventAt, from t
        // − 30 s to t + 7 min, so −20 s and +6 min fall inside it.
        var first = await Event(a, door.Id, t.AddSeconds(-20));
        var second = await Event(a, hall.Id, t.AddMinutes(6));
        await Event(a, door.Id, t.AddSeconds(-31));           // before the window
        await Event(a, door.Id, t.AddMinutes(7).AddSeconds(1)); // after LastEventAt + 5 min
        // Left out: the wrong domain for an Intrusion incident, a sensor on another site, and
        // tenant b.
        await Event(a, door.Id, t.AddSeconds(10), "Environment");
        await Event(a, elsewhere.Id, t.AddSeconds(10));
        await Event(b, door.Id, t.AddSeconds(10));
        // This event has no sensor and belongs to Ann; only the person incident's timeline shows
        // it.
        var annsOwn = await Event(a, null, t.AddSeconds(5), personId: ann.Id);

        // The two events come back in time order, first and then second.
        Assert.Equal([first, second], (await Data.GetIncidentTimelineAsync(incident.Id, a)).Select(e => e.Id));
        Assert.Empty(await Data.GetIncidentTimelineAsync(incident.Id, b));
        Assert.Equal([annsOwn], (await Data.GetIncidentTimelineAsync(personal.Id, a)).Select(e => e.Id));

        // The detail shows the site's live name; another tenant sees nothing.
        await Data.UpdateSiteAsync(new Site { Id = depot.Id, Name = "Depot North", TenantId = a });
        var detail = await Data.GetIncidentAsync(incident.Id, a);
        Assert.Equal(("Depot North", (int?)depot.Id, IncidentStatus.Resolved, t.AddMinutes(2)),
            (detail!.SourceName, detail.SourceId, detail.Status, detail.LastEventAt));
        Assert.Null(await Data.GetIncidentAsync(incident.Id, b));

        // The incidents list: the tenant's incidents, newest first or by source, filtered by kind and status.
        var list = await Data.GetAllIncidentsSliceAsync(a, 0, 10, "TriggeredAt", false, true, true, null, null);
        // All three of a's incidents appear, and b's incident does not.
        Assert.Equal([ongoing.Id, personal.Id, incident.Id], list.Select(i => i.Id));
        var bySource = await Data.GetAllIncidentsSliceAsync(a, 0, 10, "Source", true, true, false, null, null);
        // With the second flag false, only site incidents are listed, sorted by source name.
        Assert.Equal(["Depot North", "Office"], bySource.Select(i => i.SourceName));
        // Ongoing status narrows the count to the single Office incident.
        Assert.Equal(1, await Data.CountAllIncidentsAsync(a, true, true, null, [IncidentStatus.Ongoing]));
        // With the first flag false, only Ann's person incident is counted.
        Assert.Equal(1, await Data.CountAllIncidentsAsync(a, false, true, null, null));
        Assert.Equal(1, await Data.CountAllIncidentsAsync(b, true, false, null, null));
    }

    [Fact]
    public async Task EventLogSearchAndFiltersNeverReachAnotherTenant()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        var t = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var n = 0;
        async Task Event(int tenant, string source, string type, string domain = "Intrusion", int? siteId = null) =>
            await Data.StoreNormalizedEventAsync(new NormalizedEvent
            {
                TenantId = tenant, SourceName = source, EventType = type, Domain = domain, SiteId = siteId, Timestamp = t.AddMinutes(n++),
            });
        await Event(a, "Front Door", "DoorOpen", siteId: 1);
        await Event(a, "Front Door", "DoorClose", siteId: 1);
        await Event(a, "Back Door", "DoorOpen");
        await Event(a, "Kitchen", "TemperatureHigh", "Environment", 2);
        await Event(a, "Garage", "MotionDetected");
        await Event(a, "Hall", "MotionDetected");
        await Event(a, "Attic", "Tamper");
        await Event(b, "Front Door", "DoorOpen");
        await Event(b, "Kitchen", "Tamper");

        async Task<List<string>> Sources(string? search = null, string[]? domains = null, int? siteId = null)
        {
            // Sorting by Timestamp in ascending order returns the events in the order they were
            // stored.
            var rows = await Data.GetNormalizedEventsSliceAsync(a, 0, 50, "Timestamp", true, search, domains: domains, siteId: siteId);
            // The count must agree with the slice for every filter, so each call checks both
            // queries.
            Assert.Equal(rows.Count, await Data.CountNormalizedEventsAsync(a, search, domains: domains, siteId: siteId));
            return rows.Select(e => e.SourceName + "/" + e.EventType).ToList();
        }

        // Few matching index terms: the indexed path; case-insensitive, on source or type.
        Assert.Equal(["Front Door/DoorOpen", "Front Door/DoorClose"], await Sources("FRONT"));
        Assert.Equal(["Garage/MotionDetected", "Hall/MotionDetected"], await Sources("motion"));
        // Front Door/DoorClose matches "door" through its source, even though its type is
        // DoorClose.
        Assert.Equal(["Front Door/DoorOpen", "Front Door/DoorClose", "Back Door/DoorOpen"], await Sources("door"));
        Assert.Equal(["Attic/Tamper"], await Sources("tamper"));
        // Most terms match ("a"): the Contains fallback.
        Assert.Equal(["Back Door/DoorOpen", "Kitchen/TemperatureHigh", "Garage/MotionDetected", "Hall/MotionDetected", "Attic/Tamper"],
            await Sources("a"));
        Assert.Empty(await Sources("nothing"));
        // Domain and site filters, alone and with a search.
        Assert.Equal(["Kitchen/TemperatureHigh"], await Sources(domains: ["Environment"]));
        // An empty domain list matches nothing, while a null list applies no filter.
        Assert.Empty(await Sources(domains: []));
        Assert.Equal(["Front Door/DoorOpen", "Front Door/DoorClose"], await Sources("door", siteId: 1));
        Assert.Equal(["Back Door/DoorOpen"], await Sources("back", ["Intrusion"]));
        // Kitchen's event is in the Environment domain, so the Intrusion filter drops it.
        Assert.Empty(await Sources("kitchen", ["Intrusion"]));

        // Paging newest first, and sorting by source.
        var page2 = await Data.GetNormalizedEventsSliceAsync(a, 2, 2);
        // With no sort given, paging is newest first: skipping Attic and Hall leaves Garage and
        // Kitchen.
        Assert.Equal(["Garage", "Kitchen"], page2.Select(e => e.SourceName));
        var bySource = await Data.GetNormalizedEventsSliceAsync(a, 0, 3, "Source", true);
        // Three sources sorted by name: Attic, Back Door, Front Door.
        Assert.Equal(["Attic", "Back Door", "Front Door"], bySource.Select(e => e.SourceName));
        // Seven events belong to a; b's two are not counted.
        Assert.Equal(7, await Data.CountNormalizedEventsAsync(a));
    }

    [Fact]
    public async Task ReadingsPageAndStatsReadTheSensorsOwnReadings()
    {
        var (a, b) = await _host.TwoTenantsAsync();
        var depot = await Data.CreateSiteAsync(new Site { Name = "Depot", TenantId = a });
        var temp = await _host.SensorAsync(a, depot, "Temp");
        var other = await _host.SensorAsync(a, depot, "Other");
        var ids = new List<int>();
        foreach (var v in new double[] { 4, 9, 1, 7, 10, 2, 6, 3, 8, 5 })
            ids.Add(await Data.AddReadingAsync(temp.Id, v, unit: v > 5 ? "°C" : null));
        await Data.AddReadingAsync(temp.Id, 99, unit: "%");
        await Data.AddReadingAsync(other.Id, -50);
        // This reading is two hours old, outside a one-hour window but inside a three-hour one.
        await _host.AddAsync(new SensorReading { SensorId = temp.Id, Value = -99, Timestamp = DateTime.UtcNow.AddHours(-2) });
        var ev1 = new NormalizedEvent { TenantId = a, SourceName = "Temp", SensorReadingId = ids[^1] };
        var ev2 = new NormalizedEvent { TenantId = a, SourceName = "Temp", SensorReadingId = ids[^1] };
        await Data.StoreNormalizedEventAsync(ev1);
        await Data.StoreNormalizedEventAsync(ev2);

        // Stats: the hour's readings in the sensor's unit (or none), p5/p95 without interpolation.
        var stats = await Data.GetSensorReadingStatsAsync(temp.Id, a, TimeSpan.FromHours(1));
        // Since depends on the current time, so it is zeroed before comparing. The ten values give
        // 1 and 10 at the ends and a mean of 5.5, and 1 and 9 are the sorted values at indexes 0
        // and 8. The "%" reading and Other's reading are left out.
        Assert.Equal(new ReadingStats(10, 1, 10, 5.5, 1, 9, default, false), stats! with { Since = default });
        // The three-hour window adds the −99 reading, making 11; the "%" reading stays out.
        Assert.Equal(11, (await Data.GetSensorReadingStatsAsync(temp.Id, a, TimeSpan.FromHours(3)))!.Count);
        Assert.Null(await Data.GetSensorReadingStatsAsync(temp.Id, b, TimeSpan.FromHours(1)));
        var quiet = await _host.SensorAsync(a, depot, "Quiet");
        // A sensor with no readings in the window gets null rather than empty stats.
        Assert.Null(await Data.GetSensorReadingStatsAsync(quiet.Id, a, TimeSpan.FromHours(1)));

        // Pages newest first, with the first event of each reading.
        var (page1, events) = await Data.GetSensorReadingsPageAsync(temp.Id, 1, 4);
        // Pages are 1-based and include readings in every unit: 99 was added last, followed by the
        // original values from the newest back: 5, 8, 3.
        Assert.Equal([99.0, 5, 8, 3], page1.Select(r => r.Value));
        // Two events point at the last reading, and the map keeps the lower event id.
        Assert.Equal(new Dictionary<int, int> { [ids[^1]] = Math.Min(ev1.Id, ev2.Id) }, events);
        var (page3, none) = await Data.GetSensorReadingsPageAsync(temp.Id, 3, 4);
        // Page 3 holds the oldest four, ending with the −99 reading from two hours ago; none of
        // them has an event.
        Assert.Equal([1.0, 9, 4, -99], page3.Select(r => r.Value));
        Assert.Empty(none);
    }
}
