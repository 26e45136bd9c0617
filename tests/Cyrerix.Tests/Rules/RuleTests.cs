using System.Text.Json;
using Cyrerix.Models;

namespace Cyrerix.Tests.Rules;

public sealed class RuleTests(RulesServer app) : IClassFixture<RulesServer>
{
    private List<Incident> Incidents(Place place)
    {
        using var db = app.Db();
        return db.Incidents.Where(i => i.TenantId == place.TenantId).OrderBy(i => i.Id).ToList();
    }

    [Fact]
    public async Task AReadingPastTheLimitOpensAnIncidentFurtherReadingsCountAndTheReturnResolvesIt()
    {
        var freezer = app.Limits.Sensors[0];
        await app.PostAsync(freezer, 35);
        await app.PostAsync(freezer, 36);
        // Back under the limit but inside the 2° hysteresis: still past it, nothing resolves.
        await app.PostAsync(freezer, 29);
        var open = Assert.Single(Incidents(app.Limits));
        Assert.Equal((IncidentStatus.Ongoing, 2, 35.0, "Freezer at 35"), (open.Status, open.EventCount, open.TriggerValue, open.Title));
        // The limit crossing made the reading a medium alarm; the incident takes that severity.
        Assert.Equal(IncidentSeverity.Medium, open.Severity);

        // Out of the band: the restore resolves the rule's incident.
        await app.PostAsync(freezer, 27);
        var resolved = Assert.Single(Incidents(app.Limits));
        Assert.Equal((IncidentStatus.Resolved, "system:restore"), (resolved.Status, resolved.ResolvedBy));
        using (var db = app.Db())
            Assert.Equal("Resolved automatically: the source restored.", db.IncidentNotes.Single(n => n.IncidentId == open.Id).Body);

        // A new crossing opens a new incident.
        await app.PostAsync(freezer, 40);
        Assert.Equal([(IncidentStatus.Resolved, 35.0), (IncidentStatus.Ongoing, 40.0)],
            Incidents(app.Limits).Select(i => (i.Status, i.TriggerValue ?? 0)));
    }

    [Fact]
    public async Task ANewIncidentCallsTheWebhookAndMailsOnceAndTheUrlPolicyRefusesLoopbackNotAllowed()
    {
        var boiler = app.Outbound.Sensors[0];
        await app.PostAsync(boiler, 95);
        var incident = Assert.Single(Incidents(app.Outbound));
        Assert.Equal(IncidentSeverity.High, incident.Severity);

        var call = await app.Hooks.NextAsync();
        Assert.Equal(("POST", "/alarm?k=1", "yes"), (call.Method, call.Path, call.Headers["X-Test"]));
        // The rule may not choose the Host header.
        Assert.Equal(new Uri(app.Hooks.Url).Authority, call.Headers["Host"]);
        Assert.StartsWith("application/json", call.Headers["Content-Type"]);
        using (var body = JsonDocument.Parse(call.Body))
        {
            var i = body.RootElement.GetProperty("incident");
            Assert.Equal((incident.Id.ToString(), "Boiler hot", "High"),
                (i.GetProperty("id").GetString(), i.GetProperty("rule").GetString(), i.GetProperty("severity").GetString()));
            Assert.Equal("95", body.RootElement.GetProperty("event").GetProperty("value").GetString());
        }

        var mail = await app.Mail.NextToAsync("ops@example.test");
        Assert.Equal("[Cyrerix] Rule triggered: Boiler hot", mail.Subject);
        Assert.Contains("A rule has opened an incident", mail.HtmlBody);

        // A second reading merges into the incident; the new-incident actions don't run again.
        await app.PostAsync(boiler, 96);
        Assert.Equal(2, Assert.Single(Incidents(app.Outbound)).EventCount);
        var deliveries = await app.WaitAsync(db =>
        {
            var rows = db.OutboundDeliveries.Where(d => d.TenantId == app.Outbound.TenantId).OrderBy(d => d.Id).ToList();
            return rows.All(d => d.State != OutboundDeliveryState.Pending) ? rows : null;
        });
        Assert.Equal([(OutboundDeliveryKind.Webhook, OutboundDeliveryState.Sent), (OutboundDeliveryKind.Webhook, OutboundDeliveryState.Failed),
            (OutboundDeliveryKind.Email, OutboundDeliveryState.Sent)], deliveries.Select(d => (d.Kind, d.State)));
        Assert.All(deliveries, d => Assert.Equal(incident.Id, d.IncidentId));
        Assert.Equal("refused by the URL policy: 127.0.0.2 is loopback", deliveries[1].LastError);
    }

    [Fact]
    public async Task AnOfflineSensorOpensAnIncidentOnTheTickAndItsReturnResolvesIt()
    {
        var gateway = app.Timer.Sensors[0];
        // Silent for 10 minutes past its 2-minute threshold: the worker marks it offline, the scheduler's tick fires.
        var incident = await app.WaitAsync(db => db.Incidents.SingleOrDefault(i => i.TenantId == app.Timer.TenantId));
        Assert.Equal((IncidentStatus.Ongoing, gateway.Id, app.Timer.SiteId), (incident.Status, incident.SensorId, incident.SiteId));

        // It reports again: the reading itself does not fire, the next tick sees it online and resolves.
        await app.PostAsync(gateway, 21);
        var resolved = await app.WaitAsync(db => db.Incidents.SingleOrDefault(i => i.Id == incident.Id && i.Status == IncidentStatus.Resolved));
        Assert.Equal("system:restore", resolved.ResolvedBy);
        Assert.Single(Incidents(app.Timer));
    }

    [Fact]
    public async Task ADoorEventOfAnArmedProfileOpensAnIncidentDisarmedItDoesNot()
    {
        var (key, door) = (app.Arming.Sensors[0], app.Arming.Sensors[1]);
        ArmingProfile Profile()
        {
            using var db = app.Db();
            return db.ArmingProfiles.Single(p => p.Id == app.ProfileId);
        }

        // The key switch rule arms the profile through the arming service.
        await app.PostAsync(key, 1);
        Assert.Equal("rule “Key switch”", Profile().ArmedBy);
        using (var db = app.Db())
            Assert.Equal(["ProfileArmed"], db.NormalizedEvents.Where(e => e.TenantId == app.Arming.TenantId && e.Category == "Arming").Select(e => e.EventType));

        await app.PostAsync(door, 1);
        var incident = Assert.Single(Incidents(app.Arming));
        Assert.Equal((IncidentStatus.Ongoing, door.Id, 1), (incident.Status, incident.SensorId, incident.EventCount));

        // The key switch's ELSE branch disarms; the door opening again adds nothing.
        await app.PostAsync(key, 0);
        Assert.Null(Profile().ArmedAt);
        await app.PostAsync(door, 1);
        Assert.Equal(1, Assert.Single(Incidents(app.Arming)).EventCount);
    }
}
