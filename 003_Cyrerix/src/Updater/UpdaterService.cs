using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Cyrerix.Edge;
using Cyrerix.Services;

namespace Cyrerix.Updater;

/// <summary>The updater daemon (services/updater.md): one pass per <see cref="Tick"/> while the
/// check interval and any per-version install hold-back allow it, and a full process restart when an
/// update is applied (exit code 75 — the unit is <c>Restart=always</c>).</summary>
internal sealed class UpdaterService(
    IOptions<UpdateOptions> optionsAccessor,
        IConfiguration config,
        IHttpClientFactory httpFactory,
        TimeProvider time,
        IHostApplicationLifetime lifetime,
        UpdateFiles files,
        ILogger<UpdaterService> log)
    : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    /// <summary>Per-version "don't apply before" deadlines (services/updater.md): auto mode spreads
    /// one release across the fleet by giving each version a random offset on first sight
    /// (0…<c>MaxJitterMinutes</c>; not persisted — a restart just re-rolls). Non-auto modes and
    /// explicit requests bypass it; the table is cleared once the pass finds nothing left to install.</summary>
    private readonly Dictionary<string, DateTime> _installNotBefore = new(StringComparer.Ordinal);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var options = optionsAccessor.Value;
        var built = BuildRunner(options, files);
        if (built is null)
        {
            // BuildRunner already wrote the actionable Failed status; stay idle until shutdown.
            await Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => { }, TaskScheduler.Default);
            return;
        }
        var (runner, layout) = built.Value;
        log.LogInformation(
            "Cyrerix updater {Version}: role {Role}, mode {Mode}, channel {Channel}, window {Window}, root {Root}, state {State}",
            AppInfo.Version, options.Role, options.EffectiveMode, options.Channel,
            options.Window ?? "any time", layout.Root, files.StateDir);

        // Starting at the current time makes the first loop iteration run a pass immediately.
        var nextCheck = time.GetUtcNow().UtcDateTime; // first pass right away
        string? lastHint = null;
        while (!ct.IsCancellationRequested)
        {
            var now = time.GetUtcNow().UtcDateTime;
            var requested = files.RequestPending;
            // Edge box fast path (updates.md → Transport): a new update_hint on /api/edge/status
            // triggers a (signed, verified) check without waiting for the next interval.
            string? hint = options.Role == UpdateRole.Edge ? await EdgeHintAsync(options, ct) : null;
            // Only a change of hint triggers a pass. The first non-null hint after start counts as
            // a change, and a hint that drops to null and then returns with the same value does
            // not.
            var hintChanged = hint is not null && hint != lastHint;
            if (hintChanged) lastHint = hint;
            // A due install-hold-back also forces a pass: there's no timer slot for it, and a new
            // publish's deadline can land before the periodic check would come around.
            var holdBackDue = _installNotBefore.Values.Any(t => now >= t);
            if (requested || hintChanged || now >= nextCheck || holdBackDue)
            {
                var available = runner.Status.AvailableVersion;
                // Force bypasses the fleet spread. It is set for every non-auto mode, for an
                // explicit request, and once the hold-back deadline recorded for the currently
                // available version has passed.
                var force = options.EffectiveMode != UpdateMode.Auto
                            || requested
                            || (available is not null && _installNotBefore.TryGetValue(available, out var notBefore) && now >= notBefore);
                RunOutcome outcome;
                // An unexpected fault is logged and treated as a failed pass so the loop keeps
                // running. Cancellation still propagates so that shutdown is not swallowed.
                try { outcome = await runner.RunOnceAsync(force, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Update pass failed unexpectedly");
                    outcome = RunOutcome.Failed;
                }

                if (outcome is RunOutcome.Installed)
                {
                    log.LogInformation("Update installed; restarting the updater on the new binary.");
                    // Exit code 75 together with StopApplication lets the service manager start
                    // the process again on the newly installed binary; returning right after means
                    // no further pass runs on the old one.
                    Environment.ExitCode = 75;
                    lifetime.StopApplication();
                    return;
                }

                var status = runner.Status;
                if (outcome is RunOutcome.Waiting && status.State is UpdaterState.Available
                    && status.AvailableVersion is { } pending)
                {
                    // The deadline is rolled only on first sight of a version, so later passes
                    // keep the same slot instead of pushing it back each time. Example:
                    // MaxJitterMinutes 60 and a draw of 0.25 give now + 15 min.
                    if (options.EffectiveMode == UpdateMode.Auto && !_installNotBefore.ContainsKey(pending))
                    {
                        // Math.Max keeps a negative MaxJitterMinutes from producing a deadline in
                        // the past; zero means install on the next pass.
                        var jitter = TimeSpan.FromMinutes(Random.Shared.NextDouble() * Math.Max(0, options.MaxJitterMinutes));
                        _installNotBefore[pending] = now + jitter;
                        log.LogInformation("{Version} will be installed in {Minutes:0} min (spread across the fleet)", pending, jitter.TotalMinutes);
                    }
                }
                else if (outcome is RunOutcome.Nothing)
                    _installNotBefore.Clear(); // whatever it was for is no longer pending
                // The interval is clamped to at least 5 minutes, so a configured 0 or a negative
                // value cannot turn this into a busy loop. Example: 1 becomes 5 and 60 stays 60.
                var interval = TimeSpan.FromMinutes(Math.Max(5, options.CheckIntervalMinutes));
                // While a version is available, downloading or installing, the interval is fixed
                // at 5 minutes, replacing any longer configured value.
                if (status.State is UpdaterState.Available or UpdaterState.Downloading or UpdaterState.Installing)
                    // Re-check soon while busy (or while a held-back update waits out its deadline).
                    interval = TimeSpan.FromMinutes(5);
                nextCheck = now + interval;
                runner.ReportNextCheck(nextCheck);
            }

            try { await Task.Delay(Tick, time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Picks the update sources for the role and wires the runner. Null = the installation
    /// is not in the versioned layout, so the updater can't do its job from here.</summary>
    private (UpdateRunner Runner, InstallLayout Layout)? BuildRunner(UpdateOptions options, UpdateFiles files)
    {
        var root = options.InstallRoot ?? InstallLayout.DetectRoot(AppContext.BaseDirectory);
        if (root is null)
        {
            const string explanation = "This installation is not in the versioned layout (…/releases/<version>/, …/current). "
                         + "Run the installer (install.sh / Install-Cyrerix.ps1) once to migrate it; automatic updates are off until then.";
            log.LogCritical(explanation);
            // The status should carry the actionable text (updates.md), not a bare "Failed".
            files.WriteStatus(new UpdateStatus
            {
                State = UpdaterState.Failed,
                Message = explanation,
                InstalledVersion = AppInfo.Version,
                UpdatedUtc = time.GetUtcNow().UtcDateTime,
            });
            return null;
        }

        var layout = new InstallLayout(root);
        var http = httpFactory.CreateClient("updater");
        var verifier = new ManifestVerifier(ManifestVerifier.EmbeddedKeys(), time);
        // An empty key set is not fatal. The runner is still built, and verification then refuses
        // every manifest.
        if (verifier.KeyCount == 0)
            log.LogWarning("This build has no update signing key (deploy/keys/*.pem); every manifest will be refused.");

        // Every role reads the inbox.
        var sources = new List<IReleaseSource> { new InboxReleaseSource(files.Inbox, DataPaths.DataDir) };

        DataFiles? dataFiles = null;
        IPreflight? preflight = null;
        if (options.Role == UpdateRole.Edge)
        {
            var edge = config.GetSection("CyrerixEdge");
            var camera = edge.GetSection("Cameras").GetChildren().FirstOrDefault();
            var serverUrl = edge["CyrerixUrl"];
            // All three values are required: a server URL, a camera token that parses as a GUID,
            // and a non-empty secret. Only the first configured camera is used.
            if (!string.IsNullOrEmpty(serverUrl) && Guid.TryParse(camera?["Token"], out var token)
                && camera?["Secret"] is { Length: > 0 } secret)
            {
                // A URL that fails the check still leaves the inbox source in place, so manual
                // updates keep working.
                var check = EdgeServerUrl.Check(serverUrl, config.GetValue(EdgeServerUrl.AllowInsecureKey, false));
                if (check.Warning is not null) log.LogWarning("Edge updater: {Warning}", check.Warning);
                if (check.Ok) sources.Add(new ServerReleaseSource(httpFactory.CreateClient("updater-edge"), serverUrl!, token, secret));
                else log.LogWarning("Edge updater: not asking the server for updates. {Reason}", check.Error);
            }
            else
                log.LogWarning("Edge updater: CyrerixEdge:CyrerixUrl and a camera token + secret are required to ask the server for updates.");
        }
        else
        {
            // Only the non-edge role gets the database preflight. On an edge box, preflight and
            // dataFiles stay null.
            sources.Add(new UrlReleaseSource(http, options.ResolveManifestUrl(), options.AuthToken));
            // Data-path preflight = one read-only open of what the new app would open at startup.
            // Paths come from the updater's own config (same file/env/default chain as cyrerix.db's).
            var sqliteConn = DataPaths.ResolveSqliteConnectionString(
                config.GetConnectionString("DefaultConnection") ?? "Data Source=cyrerix.db", DataPaths.DataDir);
            dataFiles = new DataFiles(
                DataPaths.SqliteFile(sqliteConn),
                DataPaths.Resolve(config["BlobStorage:Path"] ?? "blobs.db", DataPaths.DataDir),
                Path.Combine(DataPaths.DataDir, "backups"));
            preflight = new DatabasePreflight(dataFiles, files.PreflightScratch, log);
        }

        var runner = new UpdateRunner(
            options,
            sources,
            verifier,
            layout,
            ServiceManagers.For(options.EffectiveServiceName),
            new HttpHealthProbe(http, options.EffectiveHealthUrl, options.EffectiveStatusUrl),
            preflight,
            dataFiles,
            files,
            UpdateRunner.CurrentRid,
            time,
            log);
        return (runner, layout);
    }

    /// <summary>The <c>update_hint</c> advertised on the status URL; null when unset or
    /// unreachable.</summary>
    private async Task<string?> EdgeHintAsync(UpdateOptions options, CancellationToken ct)
    {
        try
        {
            // Each call builds its own client so the 5 s timeout applies only to the hint probe.
            // Timeout must be set before the first request is sent.
            using var http = httpFactory.CreateClient("updater");
            http.Timeout = TimeSpan.FromSeconds(5);
            var body = await http.GetFromJsonAsync<EdgeStatusBody>(options.EffectiveStatusUrl, ReleaseManifest.Json, ct);
            return body?.UpdateHint;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null; // the interval check still comes along
        }
    }

    /// <summary>The fields the updater reads from <c>/api/edge/status</c>.</summary>
    private sealed record EdgeStatusBody(string? Version, string? UpdateHint);
}

/// <summary>Probe results the version check needs.</summary>
public sealed record ServiceProbe(bool Healthy, string? Version, bool LiveViewers);

/// <summary>The per-pass data-path check's backup artifacts: the SQLite main file, the
/// file-based blob store and the backup directory.</summary>
public sealed record DataFiles(string SqliteFile, string BlobFile, string BackupDir);
