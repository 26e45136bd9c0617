using Cyrerix.Models;

namespace Cyrerix.Tests.Rules;

/// <summary>
/// "Condition holds" rules: the tick fires them once, for the sensor or person the condition
/// names, and the events of others don't.
/// </summary>
public sealed class ConditionHoldsTests(RulesServer app) : IClassFixture<RulesServer>
{
    private List<RuleFiring> Firings(Place place)
    {
        using var db = app.Db();
        return db.RuleFirings.Where(f => f.TenantId == place.TenantId).OrderBy(f => f.Id).ToList();
    }

    /// <summary>The place's incidents once the tick has opened the first `rules`, and the rest of that pass is in.</summary>
    private async Task<List<Incident>> FiredAsync(Place place, int rules = 1)
    {
        await app.WaitAsync(db => db.Incidents.Count(i => i.TenantId == place.TenantId) >= rules ? "" : null);
        await Task.Delay(500);
        using var db = app.Db();
        return db.Incidents.Where(i => i.TenantId == place.TenantId).OrderBy(i => i.Id).ToList();
    }

    [Fact]
    public async Task TheOfflineRuleFiresOnceForItsSensorAndMailsOnceNotForTheOthersNorOnTheirReadings()
    {
        var (pir, freezer) = (app.Hall.Sensors[0], app.Hall.Sensors[1]);
        await app.Mail.NextToAsync("hall@example.test");
        var incident = Assert.Single(await FiredAsync(app.Hall));
        Assert.Equal((pir.Id, IncidentStatus.Ongoing), (incident.SensorId, incident.Status));

        await app.PostAsync(freezer, 5);
        Assert.Equal([$"sensor:{pir.Id}"], Firings(app.Hall).Select(f => f.ScopeKey));
        using var db = app.Db();
        Assert.Single(db.OutboundDeliveries.Where(d => d.TenantId == app.Hall.TenantId && d.Kind == OutboundDeliveryKind.Email));
    }

    [Fact]
    public async Task TheAbsenceRuleFiresWhenTheDoorStaysSilentNotOnAnotherSensorsReadingNorOnTheDoorsOwnEvent()
    {
        var (door, freezer) = (app.Quiet.Sensors[0], app.Quiet.Sensors[1]);
        // Silent from the start: the tick fires each rule once, for the place.
        var incidents = await FiredAsync(app.Quiet, rules: 2);
        Assert.Equal([(null, app.Quiet.SiteId), (null, app.Quiet.SiteId)], incidents.Select(i => (i.SensorId, i.SiteId)));

        // The unfiltered rule takes no reading; the rule on the door takes the door's, in which the door is not silent.
        await app.PostAsync(freezer, 5);
        await app.PostAsync(door, 1);
        Assert.Equal([$"site:{app.Quiet.SiteId}", $"site:{app.Quiet.SiteId}"], Firings(app.Quiet).Select(f => f.ScopeKey));
    }

    [Fact]
    public async Task ThePersonRuleIsAttributedToThePersonNotToTheOtherPersonNorToAReadingOfASensor()
    {
        var incident = Assert.Single(await FiredAsync(app.People));
        Assert.Equal((app.Alice.Id, (int?)null), (incident.PersonId, incident.SensorId));

        await app.PostAsync(app.People.Sensors[0], -18);
        Assert.Equal([$"person:{app.Alice.Id}"], Firings(app.People).Select(f => f.ScopeKey));
    }
}
