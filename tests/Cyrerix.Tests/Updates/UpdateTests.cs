/*
 * Drives the updater's pass against a release channel the test publishes, signs and serves on a
 * loopback HttpListener. The constructor builds an installation with 0.1.0 current and starts
 * ServeAsync. It wires UpdateRunner with an inbox and a URL source, a verifier trusting only this
 * test's key, and a fake service manager. That fake and ServeAsync share _running. Starting reads
 * the current release's executable text, and ServeAsync answers /health/ready and /status from it,
 * so a release whose file says crash never becomes healthy.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Tests.Ops;
using Cyrerix.Tests.Server;
using Cyrerix.Updater;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cyrerix.Tests.Updates;

/// <summary>
/// The updater's pass (UpdateRunner, wired as UpdaterService wires it for a server) against a channel this test
/// signs with its own key and serves over loopback HTTP, on an installation laid out as releases/&lt;version&gt;
/// and current. The "service" is the release current points at: its Cyrerix file holds the version its server
/// reports on /status ("crash" for one that never comes up).
/// </summary>
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// A unique directory per test instance holding the site, install and data trees; removed in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "cyrerix-updates-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Its public key is the only one ManifestVerifier trusts here, and Publish signs with it
    /// unless given another key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly HttpListener _http = new();
    private readonly string _url;
    private readonly InstallLayout _layout;
    private readonly UpdateFiles _files;
    private readonly UpdateRunner _runner;
    /// <summary>
    /// The version the fake service runs, or null while stopped; Service sets it and ServeAsync
    /// reads it once per request.
    /// </summary>
    private string? _running;

    private string Site => Path.Combine(_dir, "site");
    /// <summary>
    /// Publish writes here, and the listener serves it as /channels/cyrerix-stable.json.
    /// </summary>
    private string Manifest => Path.Combine(Site, "channels", "cyrerix-stable.json");

    public UpdateTests()
    {
        _url = $"http://127.0.0.1:{ServerProcess.FreePort()}/";
        _http.Prefixes.Add(_url);
        _http.Start();
        // Not awaited; it stops when Dispose closes the listener.
        _ = ServeAsync();

        _layout = new InstallLayout(Path.Combine(_dir, "install"));
        // The starting install: one release whose executable file holds its version text, current
        // pointing at it, and the service taken as running it.
        Directory.CreateDirectory(_layout.ReleaseDir("0.1.0"));
        File.WriteAllText(_layout.Executable("0.1.0"), "0.1.0");
        _layout.SwitchTo("0.1.0");
        _running = "0.1.0";

        var dataDir = Path.Combine(_dir, "data");
        _files = new UpdateFiles(dataDir);
        var options = new UpdateOptions
        {
            ManifestUrl = _url + "channels/cyrerix-{channel}.json",
            HealthUrl = _url + "health/ready",
            StatusUrl = _url + "status",
            HealthTimeoutSeconds = 1,
        };
        var http = new HttpClient();
        var data = new DataFiles(Path.Combine(dataDir, "cyrerix.db"), Path.Combine(dataDir, "blobs.db"), Path.Combine(dataDir, "backups"));
        // The inbox source comes first in the list, the URL source second.
        _runner = new UpdateRunner(
            options,
            [new InboxReleaseSource(_files.Inbox, dataDir), new UrlReleaseSource(http, options.ResolveManifestUrl(), null)],
            new ManifestVerifier([_key.ExportSubjectPublicKeyInfoPem()]),
            _layout,
            new Service(this),
            new HttpHealthProbe(http, options.EffectiveHealthUrl, options.EffectiveStatusUrl),
            new DatabasePreflight(data, _files.PreflightScratch, NullLogger.Instance),
            data,
            _files,
            UpdateRunner.CurrentRid,
            TimeProvider.System,
            NullLogger.Instance);
    }

    [Fact]
    public async Task A_newer_signed_release_is_offered_installed_on_approval_and_reported()
    {
        Publish("0.1.1", binary: "0.1.1");

        // No approval is on file yet, so the pass stops at offering the release.
        Assert.Equal(RunOutcome.Waiting, await _runner.RunOnceAsync(true, default));
        Assert.Equal(UpdaterState.WaitingForApproval, _files.ReadStatus()!.State);

        // What "Install 0.1.1" on /system/updates writes.
        _files.WriteRequest(new UpdateRequest("approve", "0.1.1", "admin", DateTime.UtcNow));
        // With the approval written, the same release is installed.
        Assert.Equal(RunOutcome.Installed, await _runner.RunOnceAsync(true, default));

        Assert.Equal("0.1.1", _layout.CurrentVersion());
        // The service started the new release, whose executable holds 0.1.1.
        Assert.Equal("0.1.1", _running);
        var status = _files.ReadStatus()!;
        Assert.Equal(UpdaterState.UpToDate, status.State);
        Assert.Equal("Updated from 0.1.0 to 0.1.1.", status.Message);
        Assert.Equal("Installed", status.History[0].Outcome);
        // The installed manifest is kept byte for byte as published.
        Assert.Equal(File.ReadAllBytes(Manifest), _files.ReadInstalledManifest()!.Value.Manifest);
    }

    [Fact]
    public async Task A_manifest_with_one_byte_changed_is_refused_before_anything_is_fetched()
    {
        Publish("0.1.1", binary: "0.1.1");
        var bytes = File.ReadAllBytes(Manifest);
        // at+4 is the last character of the first 0.1.1, so that text becomes 0.1.2 while the
        // signature stays as it was.
        var at = Encoding.UTF8.GetString(bytes).IndexOf("0.1.1", StringComparison.Ordinal);
        bytes[at + 4] = (byte)'2';
        File.WriteAllBytes(Manifest, bytes);

        Assert.Equal(RunOutcome.Failed, await _runner.RunOnceAsync(true, default));

        Assert.Equal(UpdaterState.Failed, _files.ReadStatus()!.State);
        Assert.Contains("The manifest signature does not verify against any trusted key.", _files.ReadStatus()!.Message);
        // Only 0.1.0 is installed, and it is still running.
        Assert.Equal(["0.1.0"], _layout.InstalledVersions());
        Assert.Equal("0.1.0", _running);
    }

    [Fact]
    public async Task A_release_that_does_not_come_up_healthy_is_rolled_back_and_not_offered_again()
    {
        Publish("0.1.1", binary: "crash");
        // Approved before the first pass, so the pass goes straight to installing.
        _files.WriteRequest(new UpdateRequest("approve", "0.1.1", "admin", DateTime.UtcNow));

        // The release's file reads crash, so ServeAsync answers 503 to its health check, and after
        // the 1 s limit the runner switches back.
        Assert.Equal(RunOutcome.Failed, await _runner.RunOnceAsync(true, default));

        Assert.Equal("0.1.0", _layout.CurrentVersion());
        Assert.Equal("0.1.0", _running);
        var status = _files.ReadStatus()!;
        Assert.Equal("0.1.1 did not report healthy within 1s. Rolled back to 0.1.0.", status.Message);
        Assert.Equal("RolledBack", status.History[0].Outcome);
        Assert.Equal(["0.1.1"], status.BadVersions);

        // 0.1.1 is now in BadVersions, so a second pass installs nothing and reports Blocked.
        Assert.Equal(RunOutcome.Nothing, await _runner.RunOnceAsync(true, default));
        Assert.Equal(UpdaterState.Blocked, _files.ReadStatus()!.State);
    }

    [Fact]
    public async Task An_edge_with_its_token_and_secret_gets_the_installed_release_archive_verified()
    {
        // The server and the edge verify against the key built into them: stubs/release.sh key's, which signs here.
        using var releaseKey = ECDsa.Create();
        // The key comes from CYRERIX_SIGNING_KEY, or else from a file under the user profile.
        releaseKey.ImportFromPem(File.ReadAllText(Environment.GetEnvironmentVariable("CYRERIX_SIGNING_KEY")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cyrerix-release", "signing.key")));
        // With _url as siteUrl, the artifact URL is absolute rather than relative to the manifest.
        Publish("0.1.1", binary: "0.1.1", releaseKey, _url);
        var dataDir = Path.Combine(_dir, "server");
        // The server's data directory gets the signed manifest as installed, which is what the
        // edge's requests below read back.
        new UpdateFiles(dataDir).WriteInstalledManifest(File.ReadAllBytes(Manifest), File.ReadAllBytes(Manifest + ".sig"));

        // The camera is in the database before the start: the server caches the sensors as it starts.
        Assert.Equal(0, (await OpsTests.RunAsync(dataDir, "--preflight")).Code);
        const string secret = "edge-update-secret";
        // Only the hash of the secret is stored; the edge source sends the camera's token and the
        // plain secret.
        var camera = new Sensor { Name = "Cam", Type = SensorType.LiveCamera, EdgeSecretHash = OpsTests.Hash(secret) };
        using (var db = new ApplicationDbContext(new DbContextOptionsBuilder<ApplicationDbContext>()
                   .UseSqlite($"Data Source={Path.Combine(dataDir, "cyrerix.db")};Pooling=False").Options))
        {
            db.Sites.Add(new Site { Name = "Site", Tenant = new Tenant { Name = "Cams" }, Sensors = [camera] });
            db.SaveChanges();
        }
        await using var server = await ServerProcess.StartAsync(dataDir);

        // As the edge's updater asks: the manifest, checked against its own keys, then the archive, checked against it.
        var edge = new ServerReleaseSource(new HttpClient(ServerReleaseSource.CreateHandler()), server.Url, camera.Token, secret);
        var (raw, signature) = (await edge.GetManifestAsync(default))!.Value;
        // Checked against the keys built into the binaries, not this test's key.
        var manifest = new ManifestVerifier(ManifestVerifier.EmbeddedKeys()).Verify(raw, signature, false).Manifest;
        var archive = Path.Combine(_dir, "edge", "archive.tar.gz");
        await edge.DownloadAsync(manifest, UpdateRunner.CurrentRid, archive, default);

        // The downloaded archive must match the manifest's entry for this platform and be
        // byte-equal to the published file.
        ManifestVerifier.VerifyArtifact(archive, manifest.Artifacts[UpdateRunner.CurrentRid]);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Site, "releases", "cyrerix-0.1.1.tar.gz")), File.ReadAllBytes(archive));
    }

    /// <summary>What stubs/release.sh publishes: the archive, the manifest (the archive's url relative, or under
    /// <paramref name="siteUrl"/>) and its signature (by <paramref name="key"/>, else this test's key).</summary>
    private void Publish(string version, string binary, ECDsa? key = null, string? siteUrl = null)
    {
        // The build folder holds only the executable, whose text is the binary argument; it is
        // packed as a gzip tar without the folder itself.
        var build = Path.Combine(_dir, "build-" + version);
        Directory.CreateDirectory(build);
        File.WriteAllText(Path.Combine(build, InstallLayout.ExecutableName), binary);
        var archive = Path.Combine(Site, "releases", $"cyrerix-{version}.tar.gz");
        Directory.CreateDirectory(Path.GetDirectoryName(archive)!);
        using (var gzip = new GZipStream(File.Create(archive), CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(build, gzip, includeBaseDirectory: false);

        var now = DateTimeOffset.UtcNow;
        // Valid from now for one day. The only artifact, for the current runtime identifier,
        // carries the archive URL, its SHA-256 as hex and its length in bytes. With no siteUrl the
        // URL is ../releases/cyrerix-0.1.1.tar.gz. Read against the manifest's URL, that names
        // /releases/cyrerix-0.1.1.tar.gz.
        var manifest = new ReleaseManifest("stable", version, now, now.AddDays(1), "0.0.0", 11, 1, 3, 2, new ReleaseMigration(), false, null,
            new() { [UpdateRunner.CurrentRid] = new ReleaseArtifact($"{siteUrl ?? "../"}releases/cyrerix-{version}.tar.gz",
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))), new FileInfo(archive).Length) });
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, ReleaseManifest.Json);
        Directory.CreateDirectory(Path.GetDirectoryName(Manifest)!);
        File.WriteAllBytes(Manifest, bytes);
        // The signature covers exactly the serialized bytes: ECDSA over SHA-256 in DER form,
        // Base64 in a .sig file beside the manifest.
        File.WriteAllText(Manifest + ".sig", Convert.ToBase64String((key ?? _key).SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
    }

    /// <summary>The site's files, and the running release's /health/ready and /status.</summary>
    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener ends the loop through one of these exceptions.
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath;
            // Read once, so the health and status answers for this request see the same value even
            // if the service changes it meanwhile.
            var running = _running;
            byte[]? body = path switch
            {
                "/health/ready" => running is null or "crash" ? null : "Healthy"u8.ToArray(),
                "/status" => JsonSerializer.SerializeToUtf8Bytes(new { version = running, live_viewers = false }),
                _ => File.Exists(Path.Combine(Site, path.TrimStart('/'))) ? File.ReadAllBytes(Path.Combine(Site, path.TrimStart('/'))) : null,
            };
            // A missing health body gives 503, so the probe sees the release as not ready; any
            // other missing file gives 404. Disposing the response sends it.
            response.StatusCode = body is null ? (path == "/health/ready" ? 503 : 404) : 200;
            if (body is not null) await response.OutputStream.WriteAsync(body);
        }
    }

    /// <summary>The service manager: starting runs whatever release current points at.</summary>
    private sealed class Service(UpdateTests test) : IServiceManager
    {
        public Task StopAsync(CancellationToken ct) { test._running = null; return Task.CompletedTask; }
        public Task StartAsync(CancellationToken ct)
        {
            // The version follows the current link, so switching the link and starting again runs
            // the other release.
            test._running = File.ReadAllText(Path.Combine(test._layout.CurrentLink, InstallLayout.ExecutableName));
            return Task.CompletedTask;
        }
        public Task<bool> IsRunningAsync(CancellationToken ct) => Task.FromResult(test._running is not null);
    }

    public void Dispose()
    {
        _http.Close();
        _key.Dispose();
        // Clears pooled SQLite connections so the directory can be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
