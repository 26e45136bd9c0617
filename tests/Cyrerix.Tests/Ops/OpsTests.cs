/*
 * Runs the program as a child process through ServerProcess against a temporary data directory,
 * covering backup and restore, preflight migration of both an empty and a hand-built legacy
 * database, an edge process relaying to a running server, and the server's status, readiness,
 * health and edge manifest endpoints. Tests read and write the same SQLite file the process uses
 * through OpenDatabase, between runs or while the server is up. RunAsync waits for a one-shot mode
 * to exit and returns its exit code with everything it printed, and Hash builds the stored form of
 * an edge secret for rows the tests insert directly.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Backup;
using Cyrerix.Tests.Server;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Cyrerix.Tests.Ops;

/// <summary>The binary's operator modes (backup, restore, preflight, edge) and the server's status endpoints, run as their user runs them.</summary>
public sealed class OpsTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("cyrerix-ops-").FullName;
    /// <summary>
    /// A second directory holds what must live outside the data directory: the backup root, a
    /// missing restore source, and the edge process's own data directory.
    /// </summary>
    private readonly string _otherDir = Directory.CreateTempSubdirectory("cyrerix-ops-").FullName;

    public void Dispose()
    {
        // Releases any pooled SQLite connection this process holds on the database file so the
        // recursive deletes are not blocked by an open handle.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dataDir, recursive: true);
        Directory.Delete(_otherDir, recursive: true);
    }

    private ApplicationDbContext OpenDatabase() => new(new DbContextOptionsBuilder<ApplicationDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dataDir, "cyrerix.db")};Pooling=False").Options);

    /// <summary>Runs one command-line mode to its end: its exit code and everything it printed.</summary>
    internal static async Task<(int Code, string Output)> RunAsync(string dataDir, params string[] args)
    {
        using var p = ServerProcess.Run(dataDir, null, args);
        // Both streams are drained concurrently before waiting, so a child that fills one pipe
        // cannot stall on it while the test waits for its exit.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Two minutes bounds a mode that never exits: the wait is cancelled and the test fails
        // instead of hanging.
        await p.WaitForExitAsync(timeout.Token);
        // Standard output comes first and standard error after it, so lines of the two streams are
        // not interleaved in time order.
        return (p.ExitCode, await stdout + await stderr);
    }

    /// <summary>The stored form of an edge secret: the uppercase hex SHA-256 the server compares against.</summary>
    internal static string Hash(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    /// <summary>
    /// Sorted names so the list before the backup and the list after the restore compare equal
    /// regardless of enumeration order; OfType drops any null GetFileName result.
    /// </summary>
    private List<string> KeyFiles() => Directory.EnumerateFiles(Path.Combine(_dataDir, BackupSet.KeysFolder))
        .Select(Path.GetFileName).OfType<string>().Order().ToList();

    [Fact]
    public async Task BackupThenRestoreBringsBackTheDatabaseAndTheKeys()
    {
        // Starting the server and disposing it at once leaves a created database and a keys folder
        // behind for the backup to take.
        await using (await ServerProcess.StartAsync(_dataDir)) { }
        var keys = KeyFiles();
        Assert.NotEmpty(keys);
        using (var db = OpenDatabase())
        {
            db.Tenants.Add(new Tenant { Name = "Before" });
            db.SaveChanges();
        }

        var root = Path.Combine(_otherDir, "backups");
        var (code, output) = await RunAsync(_dataDir, "--backup", root);
        // The process output is the assertion message, so a failing mode shows what it printed.
        Assert.True(code == 0, output);
        // Exactly one complete backup set is expected under the root.
        var folder = Assert.Single(BackupSet.ListComplete(root));
        var manifest = BackupManifest.Read(folder);
        Assert.Contains(manifest.Files, f => f.Path == "cyrerix.db");
        // Manifest paths are relative to the data directory, with key files under "keys/".
        Assert.Contains(manifest.Files, f => f.Path == "keys/" + keys[0]);

        // After the backup: a row it does not hold, and the keys gone.
        using (var db = OpenDatabase())
        {
            db.Tenants.Add(new Tenant { Name = "After" });
            db.SaveChanges();
        }
        // The keys folder is deleted so the restore must bring the key files back, not merely
        // leave them.
        Directory.Delete(Path.Combine(_dataDir, BackupSet.KeysFolder), recursive: true);

        (code, output) = await RunAsync(_dataDir, "--restore", folder, "--yes");
        Assert.True(code == RestoreCommand.ExitRestored, output);
        using (var db = OpenDatabase())
            Assert.Equal(["Before"], db.Tenants.Select(t => t.Name).ToList());
        Assert.Equal(keys, KeyFiles());
        // The restore leaves exactly one pre-restore-* directory in the data directory.
        Assert.Single(Directory.GetDirectories(_dataDir, "pre-restore-*"));

        (code, output) = await RunAsync(_dataDir, "--restore", Path.Combine(_otherDir, "missing"), "--yes");
        // A restore source that does not exist ends with ExitBadBackup and says so in its output.
        Assert.True(code == RestoreCommand.ExitBadBackup, output);
        Assert.Contains("does not exist", output);
    }

    [Fact]
    public async Task PreflightMigratesTheDataDirAndSaysOk()
    {
        var (code, output) = await RunAsync(_dataDir, "--preflight");
        Assert.True(code == 0, output);
        Assert.Contains("PREFLIGHT OK", output);
        using var db = OpenDatabase();
        db.Database.OpenConnection();
        // After preflight on an empty directory, the stored schema level and minimum binary level
        // equal the constants in SchemaMigrator.
        Assert.Equal((SchemaMigrator.SchemaLevel, SchemaMigrator.MinBinaryLevel),
            SchemaMigrator.ReadSchemaInfo(db.Database.GetDbConnection()));
    }

    [Fact]
    public async Task PreflightUpgradesALegacyDatabaseWithoutPersonsAndKeepsThePlacesCoordinates()
    {
        // A legacy database: no Persons table yet, and Sites.UserId still NOT NULL.
        using (var db = OpenDatabase())
        {
            // The current schema is created, then reshaped into the legacy one. Foreign keys are
            // off so dropping Persons and Sites0 does not trip references, and legacy_alter_table
            // keeps SQLite from rewriting other tables' foreign keys to point at Sites0 during the
            // rename.
            db.Database.EnsureCreated();
            db.Database.OpenConnection();
            foreach (var sql in new[]
            {
                "PRAGMA foreign_keys=OFF", "PRAGMA legacy_alter_table=ON", "DROP TABLE Persons", "ALTER TABLE Sites RENAME TO Sites0",
                @"CREATE TABLE Sites (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL DEFAULT '', Location TEXT NOT NULL DEFAULT '',
                    Description TEXT NOT NULL DEFAULT '', CreatedAt TEXT NOT NULL DEFAULT (datetime('now')), TenantId INTEGER NOT NULL DEFAULT 0,
                    UserId TEXT NOT NULL DEFAULT '', Latitude REAL, Longitude REAL)",
                "DROP TABLE Sites0", "INSERT INTO Sites (Name, UserId, Latitude, Longitude) VALUES ('Home', 'u', 52.5, 13.4)",
            })
                db.Database.ExecuteSqlRaw(sql);
        }

        var (code, output) = await RunAsync(_dataDir, "--preflight");
        Assert.True(code == 0, output);
        using var check = OpenDatabase();
        var home = check.Sites.Single();
        // The migration must carry the place's coordinates over unchanged, 52.5 and 13.4.
        Assert.Equal((52.5, 13.4), (home.Latitude!.Value, home.Longitude!.Value));
        // The Persons table exists again after preflight and is empty.
        Assert.Empty(check.Persons.ToList());
    }

    [Fact]
    public async Task TheEdgeConnectsItsHttpRelayToTheServer()
    {
        await using var server = await ServerProcess.StartAsync(_dataDir);
        const string secret = "ops-relay-secret";
        var relay = new Coordinator { Name = "Relay", Kind = CoordinatorKind.HttpRelay, Host = CoordinatorHost.Edge, EdgeSecretHash = Hash(secret) };
        using (var db = OpenDatabase())
        {
            var tenant = new Tenant { Name = "Edge" };
            db.Tenants.Add(tenant);
            db.SaveChanges();
            // The tenant's id is only known after the first SaveChanges, so the relay is linked
            // and saved in a second step.
            relay.TenantId = tenant.Id;
            db.Coordinators.Add(relay);
            db.SaveChanges();
        }

        // The edge runs from the other directory, configured with the server's URL and the relay's
        // token and plain secret.
        using var edge = ServerProcess.Run(_otherDir, new Dictionary<string, string>
        {
            ["CyrerixEdge:CyrerixUrl"] = server.Url,
            ["CyrerixEdge:HttpRelays:0:Token"] = relay.Token.ToString(),
            ["CyrerixEdge:HttpRelays:0:Secret"] = secret,
        }, "--edge");
        var log = new StringBuilder();
        // Output events arrive on other threads, so the shared log is locked; it is printed in the
        // failure message along with the server's log.
        edge.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        edge.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        edge.BeginOutputReadLine();
        edge.BeginErrorReadLine();
        try
        {
            using var http = new HttpClient();
            JsonElement? connected = null;
            // Up to 300 polls at 100 ms, about 30 seconds, ending early once a camera reports
            // connected or the edge process exits.
            for (var i = 0; i < 300 && connected is null && !edge.HasExited; i++)
            {
                try
                {
                    // A refused connection while the edge is not yet listening is swallowed and
                    // retried.
                    using var status = JsonDocument.Parse(await http.GetStringAsync("http://127.0.0.1:5080/edge-status"));
                    connected = status.RootElement.GetProperty("cameras").EnumerateArray()
                        .Where(c => c.GetProperty("connected").GetBoolean()).Select(c => (JsonElement?)c.Clone()).FirstOrDefault();
                }
                catch (HttpRequestException) { }
                if (connected is null) await Task.Delay(100);
            }
            Assert.True(connected is not null, $"The edge did not report the relay connected.\nEdge:\n{log}\nServer:\n{server.Log}");
            // The edge reports the relay by the first eight characters of its token.
            Assert.Equal(relay.Token.ToString()[..8], connected.Value.GetProperty("token").GetString());
            // The server's side of the link: the hello was accepted and the relay seen (recorded just after the edge hears back).
            DateTime? lastSeen = null;
            // A new context per poll reads the stored row afresh; up to 50 polls at 100 ms for the
            // server to record LastSeen.
            for (var i = 0; i < 50 && lastSeen is null; i++, await Task.Delay(100))
            {
                using var db = OpenDatabase();
                lastSeen = db.Coordinators.Single(c => c.Id == relay.Id).LastSeen;
            }
            Assert.NotNull(lastSeen);
        }
        finally
        {
            // The edge is killed with its process tree and awaited so no process still holds files
            // when Dispose deletes the directories.
            if (!edge.HasExited) edge.Kill(entireProcessTree: true);
            await edge.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task StatusReadinessAndTheEdgeManifestWithoutARelease()
    {
        // The camera must be in the database before the start: the server caches the sensors as it starts.
        Assert.Equal(0, (await RunAsync(_dataDir, "--preflight")).Code);
        const string secret = "ops-camera-secret";
        var camera = new Sensor { Name = "Cam", Type = SensorType.LiveCamera, EdgeSecretHash = Hash(secret) };
        using (var db = OpenDatabase())
        {
            // The tenant is inserted through the site's navigation in the same SaveChanges.
            var site = new Site { Name = "Site", Tenant = new Tenant { Name = "Cams" } };
            db.Sites.Add(site);
            db.SaveChanges();
            camera.SiteId = site.Id;
            db.Sensors.Add(camera);
            db.SaveChanges();
        }

        await using var server = await ServerProcess.StartAsync(_dataDir);
        using (var status = JsonDocument.Parse(await server.Http.GetStringAsync("/status")))
        {
            Assert.Equal(AppInfo.Version, status.RootElement.GetProperty("version").GetString());
            // With no one watching, live_viewers is false.
            Assert.False(status.RootElement.GetProperty("live_viewers").GetBoolean());
        }
        var ready = await server.Http.GetAsync("/health/ready");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        Assert.Equal("Healthy", await ready.Content.ReadAsStringAsync());

        // Without the camera's token and secret: refused; with them: no release to offer.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("/edge/update/manifest")).StatusCode);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/edge/update/manifest");
        request.Headers.Add("X-Edge-Token", camera.Token.ToString());
        request.Headers.Add("X-Edge-Secret", "wrong");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(request)).StatusCode);
        using var signed = new HttpRequestMessage(HttpMethod.Get, "/edge/update/manifest");
        signed.Headers.Add("X-Edge-Token", camera.Token.ToString());
        signed.Headers.Add("X-Edge-Secret", secret);
        var manifest = await server.Http.SendAsync(signed);
        Assert.Equal(HttpStatusCode.NotFound, manifest.StatusCode);
        using var body = JsonDocument.Parse(await manifest.Content.ReadAsStringAsync());
        Assert.Contains("not installed from a signed release", body.RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task HealthAndLivenessAnswerHealthy()
    {
        await using var server = await ServerProcess.StartAsync(_dataDir);
        // Both the general and liveness endpoints must answer 200 with the body "Healthy".
        foreach (var path in new[] { "/health", "/health/live" })
        {
            var response = await server.Http.GetAsync(path);
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{path}: {response.StatusCode}\n{server.Log}");
            Assert.Equal("Healthy", await response.Content.ReadAsStringAsync());
        }
    }
}
