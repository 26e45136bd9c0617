/*
 * Tests account deletion in two parts. The first sends a deletion code through a loopback SMTP
 * sink, reads the code back out of the mail and validates it, and checks that mailing reports
 * failure when no relay host is configured. The second deletes a user who belongs to two
 * organisations. The organisation where the user was the only member goes away with its sites,
 * people, incidents and sensor tokens. The shared organisation keeps its data and loses only the
 * user's membership, so a session still holding that organisation's claim can no longer edit it.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Tests.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrerix.Tests.Account;

public sealed class AccountDeletionTests
{
    /// <summary>
    /// Builds a mailer from in-memory settings with SSL off, because the sink speaks plain SMTP;
    /// passing a null host leaves the mailer without a relay.
    /// </summary>
    private static SmtpMailer Mailer(string? host, int port = 25) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Notifications:Smtp:Host"] = host,
            ["Notifications:Smtp:Port"] = port.ToString(),
            ["Notifications:Smtp:EnableSsl"] = "false",
        }).Build(), NullLogger<SmtpMailer>.Instance);

    [Fact]
    public async Task TheDeletionCodeIsMailedAndTheMailedCodeConfirms()
    {
        using var sink = new SmtpSink();
        var store = new DeletionCodeStore(new SmtpEmailSender(Mailer("127.0.0.1", sink.Port), NullLogger<SmtpEmailSender>.Instance));
        // MailCodeAsync reports whether the mail was handed off, so true here means the sink
        // accepted it.
        Assert.True(await store.MailCodeAsync("leaver@example.com", store.GenerateCode("leaver")));

        var mail = await sink.NextToAsync("leaver@example.com");
        // Takes the six digits that sit directly before a closing paragraph tag in the HTML body;
        // if the mail layout changes, the match yields an empty string and the validation below
        // fails.
        var mailed = Regex.Match(mail.HtmlBody, ">(\\d{6})</p>").Groups[1].Value;
        Assert.True(store.ValidateCode("leaver", mailed));

        // With no mail relay the code cannot reach the user, and the page is told so.
        var unmailed = new DeletionCodeStore(new SmtpEmailSender(Mailer(null), NullLogger<SmtpEmailSender>.Instance));
        Assert.False(await unmailed.MailCodeAsync("leaver@example.com", unmailed.GenerateCode("leaver")));
    }

    [Fact]
    public async Task TheLastMembersOrganisationGoesWithTheAccountAndAStillSharedOneStays()
    {
        using var host = new DataServiceHost();
        // The leaver joins both organisations and the stayer only the shared one, as the loop
        // below sets up.
        var (alone, shared) = await host.TwoTenantsAsync();
        var leaver = await host.AddAsync(new ApplicationUser { UserName = "leaver@example.com", Email = "leaver@example.com", CurrentTenantId = alone });
        var stayer = await host.AddAsync(new ApplicationUser { UserName = "stayer@example.com", Email = "stayer@example.com", CurrentTenantId = shared });
        // Every membership is Owner, so the shared organisation still has an owner once the leaver
        // is gone.
        foreach (var (tenant, user) in new[] { (alone, leaver), (shared, leaver), (shared, stayer) })
            await host.AddAsync(new TenantUser { TenantId = tenant, UserId = user.Id, Role = TenantRole.Owner });

        // The lone organisation has what points across its tables: a sensor of a place, a person with her
        // tracker (a sensor of no place), and an incident of a rule naming her and her tracker.
        var hall = await host.SensorAsync(alone, await host.Data.CreateSiteAsync(new Site { Name = "Home", TenantId = alone }), "Hall");
        var ann = await host.Data.CreatePersonAsync(new Person { Name = "Ann", TenantId = alone });
        // The tracker has a person but no tenant or site of its own, so deletion can only reach it
        // through Ann.
        var tracker = await host.AddAsync(new Sensor { Name = "Ann", Type = SensorType.Temperature, PersonId = ann.Id });
        var rule = await host.Data.CreateRuleAsync(new Rule { TenantId = alone, Name = "R" });
        var incident = await host.IncidentAsync(alone, rule.Id, DateTime.UtcNow, IncidentSeverity.High, personId: ann.Id);
        // Sets the incident's sensor in the database directly, so the incident refers to both the
        // person and her tracker.
        await using (var db = host.Db())
            await db.Incidents.Where(i => i.Id == incident.Id).ExecuteUpdateAsync(s => s.SetProperty(i => i.SensorId, tracker.Id));
        var office = await host.SensorAsync(shared, await host.Data.CreateSiteAsync(new Site { Name = "Office", TenantId = shared }), "Door");

        // Only the user store and the logger are real; every other UserManager dependency is null
        // or empty.
        await using (var db = host.Db())
        using (var users = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db), null!, null!, [], [], null!, null!, null!,
                   NullLogger<UserManager<ApplicationUser>>.Instance))
            Assert.True((await host.Data.DeleteAccountAsync(leaver, users)).Succeeded);

        // The ingest lookup no longer finds the lone organisation's sensor tokens.
        Assert.Null(await host.Data.GetSensorByTokenAsync(hall.Token));
        // The tracker's token disappears as well, even though the sensor records no organisation
        // itself.
        Assert.Null(await host.Data.GetSensorByTokenAsync(tracker.Token));
        Assert.NotNull(await host.Data.GetSensorByTokenAsync(office.Token));
        await using (var db = host.Db())
        {
            Assert.Equal([shared], await db.Tenants.Select(t => t.Id).ToListAsync());
            Assert.Equal(["Office"], await db.Sites.Select(s => s.Name).ToListAsync());
            Assert.Empty(await db.Persons.ToListAsync());
            Assert.Empty(await db.Incidents.ToListAsync());
            // The leaver's membership in the shared organisation is removed, and only the stayer's
            // remains.
            Assert.Equal([stayer.Id], await db.TenantUsers.Select(tu => tu.UserId).ToListAsync());
        }

        // A session still signed in as the leaver edits the shared organisation no more; the stayer still does.
        var editors = new TenantEditorHandler(host.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>());
        // Runs the handler directly against a principal whose tenant_id claim names the shared
        // organisation.
        async Task<bool> EditsAsync(string userId)
        {
            // Giving the identity an authentication type makes the principal count as
            // authenticated.
            var context = new AuthorizationHandlerContext([new TenantEditorRequirement()], new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.NameIdentifier, userId), new Claim("tenant_id", shared.ToString())], "Identity.Application")), null);
            await editors.HandleAsync(context);
            return context.HasSucceeded;
        }
        // Both principals carry the same tenant claim, so the leaver's refusal comes from the
        // membership that was removed.
        Assert.False(await EditsAsync(leaver.Id));
        Assert.True(await EditsAsync(stayer.Id));
    }
}
