using System.Net;
using Cyrerix.Tests.Server;

namespace Cyrerix.Tests.Account;

public sealed class SessionTests
{
    private const string Password = "Passw0rd!-session";

    /// <summary>
    /// An update starts the new release from another folder, so the content root moves; the
    /// sign-in cookie made before it still reads, and /health shows its checks to that user alone.
    /// </summary>
    [Fact]
    public async Task ASignInOutlivesAMovedContentRootAndSeesTheHealthChecks()
    {
        var dataDir = Directory.CreateTempSubdirectory("cyrerix-session-").FullName;
        var settings = new Dictionary<string, string> { ["Registration:InvitationKey"] = AccountServer.InvitationKey };
        try
        {
            Browser b;
            await using (var before = await ServerProcess.StartAsync(dataDir, settings))
            {
                b = new Browser(before.Url);
                Assert.Equal("/", (await b.SubmitAsync("/Account/Register", ("Email", "stays@example.com"), ("Password", Password),
                    ("ConfirmPassword", Password), ("InvitationKey", AccountServer.InvitationKey))).Location);
            }

            // The server takes its working directory for the content root once appsettings.json is there.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(dataDir, "appsettings.json"));
            await using var after = await ServerProcess.StartAsync(dataDir, settings);
            using (b)
            {
                var home = await b.GetAsync(after.Url + "/");
                Assert.Equal(HttpStatusCode.OK, home.Status);
                Assert.Contains("action=\"Account/Logout\"", home.Html);

                var details = (await b.GetAsync(after.Url + "/health")).Text.Split('\n');
                Assert.Contains(details.Skip(1), l => l.StartsWith("cyrerix: Healthy"));
                Assert.Contains(details.Skip(1), l => l.StartsWith("outbox: "));
            }
            Assert.Equal("Healthy", await after.Http.GetStringAsync("/health"));
        }
        finally { Directory.Delete(dataDir, recursive: true); }
    }
}
