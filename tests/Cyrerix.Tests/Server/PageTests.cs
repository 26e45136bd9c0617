/*
 * Checks that the place page comes as a prerendered interactive server component. It registers an
 * account through the form and adds a site for the new tenant straight into the database. It then
 * fetches that site's page and looks for the spinner inside a Blazor server island.
 */
using System.Text.RegularExpressions;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Tests.Account;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Tests.Server;

public sealed class PageTests
{
    /// <summary>
    /// The place page loads its place after its first interactive render, so it must come as a
    /// server component: rendered statically it would show its spinner for good.
    /// </summary>
    [Fact]
    public async Task ThePlacePageRendersAsAnInteractiveServerComponent()
    {
        // The test's own data directory, removed in finally even when an assertion fails.
        var dataDir = Directory.CreateTempSubdirectory("cyrerix-pages-").FullName;
        try
        {
            await using var server = await ServerProcess.StartAsync(dataDir,
                new Dictionary<string, string> { ["Registration:InvitationKey"] = AccountServer.InvitationKey });
            using var b = new Browser(server.Url);
            // A registration with the invitation key answers with a redirect to the root.
            Assert.Equal("/", (await b.SubmitAsync("/Account/Register", ("Email", "place@example.com"), ("Password", "Passw0rd!-place"),
                ("ConfirmPassword", "Passw0rd!-place"), ("InvitationKey", AccountServer.InvitationKey))).Location);

            int siteId;
            await using (var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>()
                .UseSqlite($"Data Source={Path.Combine(dataDir, "cyrerix.db")};Pooling=False").Options))
            {
                // Single() holds because the fresh database has exactly the one tenant user that
                // registration created.
                var site = new Site { TenantId = db.TenantUsers.Single().TenantId, Name = "HQ" };
                db.Add(site);
                await db.SaveChangesAsync();
                siteId = site.Id;
            }

            var page = await b.GetAsync($"/places/{siteId}");
            // Captures each server island: the opening marker's prerenderId, then the content up
            // to the closing marker with the same id through \1. Singleline lets that content span
            // lines.
            var islands = Regex.Matches(page.Html, "<!--Blazor:\\{\"type\":\"server\",\"prerenderId\":\"(\\w+)\".*?-->(.*?)<!--Blazor:\\{\"prerenderId\":\"\\1\"\\}-->", RegexOptions.Singleline);
            Assert.Contains(islands, m => m.Groups[2].Value.Contains("spinner-border"));
        }
        finally { Directory.Delete(dataDir, recursive: true); }
    }
}
