using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Updater;

/// <summary>
/// One pass over the update state machine. The service calls this on a timer, the wizard's
/// "Check now" button writes a request file and waits for the next call.
/// </summary>
public sealed partial class UpdateRunner(
    UpdateOptions options,
    IReadOnlyList<IReleaseSource> sources,
    ManifestVerifier verifier,
    InstallLayout layout,
    IServiceManager service,
    IHealthProbe probe,
    IPreflight preflight,
    DataFiles data,
    UpdateFiles files,
    string rid,
    TimeProvider time,
    ILogger log,
    ManifestReplayGuard? replayGuard = null)
{
    UpdateOptions _options = options;
    IReadOnlyList<IReleaseSource> _sources = sources;
    ManifestVerifier _verifier = verifier;
    InstallLayout _layout = layout;
    IServiceManager _service = service;
    IHealthProbe _probe = probe;
    IPreflight _preflight = preflight;
    DataFiles _data = data;
    UpdateFiles _files = files;
    string _rid = rid;
    TimeProvider _time = time;
    ILogger _log = log;
    readonly ManifestReplayGuard _replay = replayGuard ?? new ManifestReplayGuard(files.ReplayFile);
    /// <summary>How often we ask the Web server whether the new version looks healthy.</summary>
    internal static TimeSpan ProbeInterval { get; set; } = TimeSpan.FromSeconds(2);

    UpdateStatus _status = files.ReadStatus() ?? new();

    public UpdateStatus Status => _status;

    /// <summary>The runtime identifier this binary should install (e.g. win-x64, linux-arm64).</summary>
    public static string CurrentRid =>
        (OperatingSystem.IsWindows() ? "win" : "linux") + "-"
        + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <param name="installAllowedNow">
    /// Whether a staged release may be switched in right now: the service asks
    /// <c>Screens.IsBusy</c>, the CLI cannot know and passes true.
    /// </param>
    public async Task<RunOutcome> RunOnceAsync(bool installAllowedNow, CancellationToken ct)
    {
        ApplyRequest();
        string installed = RunningVersion() ?? _options.Channel;
        Report(s => s with
        {
            State = UpdaterState.Checking,
            InstalledVersion = installed,
            Message = null
        });

        foreach (var source in _sources)
        {
            try
            {
                // The first source with an update to act on decides the outcome. Later sources are
                // tried when one offers nothing newer, or after a transport failure.
                if (await CheckOneAsync(source, installAllowedNow, ct) is { } outcome) return outcome;
            }
            catch (UpdateException e)
            {
                Report(s => s with
                {
                    State = UpdaterState.Failed,
                    Message = source.Describe + ": " + e.Message,
                    LastCheckUtc = Now
                });
                return RunOutcome.Failed;
            }
            catch (Exception e) when (_sources.Count > 1
                && e is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // An unreachable primary falls through to the next one. On the single-source
                // path (an explicit <UpdateRepository>) a transport failure still throws.
                Report(s => s with
                {
                    State = UpdaterState.Failed,
                    Message = "Cannot reach " + source.Describe + ": " + e.Message,
                    LastCheckUtc = Now
                });
            }
        }
        // Reached when no source offers an update to act on. Status then holds the last source's
        // answer, or its error when it could not be reached.
        return _status.State == UpdaterState.Failed ? RunOutcome.Failed : RunOutcome.Nothing;
    }

    ManifestChecks ChecksFor(IReleaseSource source) => new(
        source.EnforcesExpiry,
        Channel: source.EnforcesChannel && _options.Role == UpdateRole.Server ? _options.Channel : null,
        Replay: _replay,
        EnforceNewest: source.EnforcesNewest);

    async Task<RunOutcome> InstallAsync(
        VerifiedManifest verified, IReleaseSource source, string? previous, CancellationToken ct)
    {
        var m = verified.Manifest;
        var target = m.Version;
        // The backup is taken before the download, so the link checks in RequireRealDataFiles
        // refuse a bad data tree before anything is fetched. A null result means there is no
        // database, and both preflight and the SQLite restore are then skipped.
        var backup = BackupData(m);

        // 1. Unpack into releases/ and only switch `current` once everything is in place.
        if (m.Artifacts.TryGetValue(_rid, out var artifact))
        {
            Report(s => s with { State = UpdaterState.Downloading, Message = $"Downloading {target} ({_rid})." });
            // The archive goes under Downloads/<version>/, the same folder that is deleted after a
            // successful install.
            var archive = Path.Combine(_files.Downloads, target, ArchiveName(artifact.Url, _rid, target));
            await source.DownloadAsync(m, _rid, archive, ct);
            // A hash or size mismatch is thrown as an integrity failure. It is not reported as an
            // install failure, and nothing is unpacked.
            if (!Matches(archive, artifact))
                throw new IntegrityException($"Downloaded file for {_rid} does not match the manifest.");

            _layout.Stage(archive, target);
        }

        // 2. Preflight the new release against a copy before anything irreversible writes the live files.
        if (_preflight is not null && backup is not null && m.Artifacts.ContainsKey(_rid))
        {
            Report(s => s with { State = UpdaterState.Preflight, Message = "Testing " + target + " against a copy of the database." });
            // Preflight failure is not marked bad, because no live file has changed yet. Only the
            // status and history record it.
            try { await _preflight.RunAsync(_layout.Executable(target), target, ct); }
            catch (UpdateException e)
            {
                return Fail(previous, target, $"Preflight failed for {target}: {e.Message} Nothing was installed.", markBad: false);
            }
        }

        // 3. Switch the service over to the new release, then wait for its healthy signal.
        Report(s => s with { State = UpdaterState.Installing, Message = "Installing " + target + "." });
        try
        {
            // A manifest without an artifact for this runtime switches nothing. The health wait
            // then expects the running service to already report the target version.
            if (m.Artifacts.ContainsKey(_rid))
                await SwitchToAsync(target, ct);

            Report(s => s with { State = UpdaterState.HealthCheck, Message = "Waiting for " + target + " to report healthy." });
            // Healthy means a healthy reply carrying exactly the target version. A healthy reply
            // from the old build does not count.
            if (!await WaitHealthyAsync(target, timeout: TimeSpan.FromSeconds(_options.HealthTimeoutSeconds), ct))
                return await RollbackAsync(previous, target, m, backup,
                    $"{target} did not report healthy within {_options.HealthTimeoutSeconds}s.", ct);
        }
        catch (Exception e)
        {
            return await RollbackAsync(previous, target, m, backup, $"Installing {target} failed: {e.Message}", ct);
        }

        Report(s => s with
        {
            State = UpdaterState.UpToDate,
            InstalledVersion = target,
            AvailableVersion = null,
            AvailableNotes = null,
            ApprovedVersion = null,
            ViewerWaitStartedUtc = null,
            Message = $"Updated from {previous} to {target}.",
            History = Append(s.History, new UpdateHistoryEntry(Now, previous, target, "Installed", null))
        });

        TryDelete(Path.Combine(_files.Downloads, target));
        PruneBackups();
        // The signed manifest of what now runs is kept, for the server to offer to its edges; the
        // release folders beyond KeepReleases go, sparing the one just left.
        _files.WriteInstalledManifest(verified.ManifestBytes, verified.SignatureBytes);
        _layout.Prune(_options.KeepReleases, target, previous!);
        return RunOutcome.Installed;
    }

    /// <summary>
    /// Puts the data files back as they were before this update and tells the service to run the
    /// old release again. The one path out of an update in progress for anything except success:
    /// unhealthy start or a transition that died half way both end here.
    /// </summary>
    async Task<RunOutcome> RollbackAsync(
        string previous, string target, ReleaseManifest m, string backup, string reason, CancellationToken ct)
    {
        Report(s => s with { State = UpdaterState.RollingBack, Message = reason });
        try
        {
            // The database is restored only when this update carried a migration. Otherwise the
            // data was never touched and the old release can use it as is.
            if (backup is not null && m.Migration is not null)
            {
                // The service is stopped before the files are replaced, so the running process
                // does not hold or rewrite the database during the copy.
                await _service.StopAsync(ct);
                RestoreSqlite(backup, _data.SqliteFile);
            }
            // Mirrors the switch in InstallAsync: it only switches back if it switched forward;
            // otherwise a service stopped for the restore is started again as it was.
            if (m.Artifacts.ContainsKey(_rid))
                await SwitchToAsync(previous, ct);
            else if (backup is not null && m.Migration is not null)
                await _service.StartAsync(ct);
            var message = reason + " Rolled back to " + previous + ".";
            Report(s => s with
            {
                State = UpdaterState.Failed,
                InstalledVersion = previous,
                Message = message,
                BadVersions = AddBad(s.BadVersions, target),
                ApprovedVersion = null,
                History = Append(s.History, new UpdateHistoryEntry(Now, previous, target, "RolledBack", reason))
            });
            return RunOutcome.Failed;
        }
        catch (Exception e)
        {
            // The worst case: both old and new state are on disk in a potentially inconsistent
            // shape. Say so explicitly instead of pretending the rollback worked.
            Report(s => s with
            {
                State = UpdaterState.Failed,
                BadVersions = AddBad(s.BadVersions, target),
                Message = $"{reason} Rollback to {previous} FAILED: {e.Message}. Manual action needed.",
                History = Append(s.History,
                    new UpdateHistoryEntry(Now, previous, target, "RollbackFailed", e.Message))
            });
            return RunOutcome.Failed;
        }
    }

    RunOutcome Fail(string? previous, string? target, string message, bool markBad)
    {
        Microsoft.Extensions.Logging.LoggerExtensions.LogError(_log, "{Message}", message);
        Report(s => s with
        {
            State = UpdaterState.Failed,
            Message = message,
            BadVersions = markBad ? AddBad(s.BadVersions, target) : s.BadVersions,
            History = Append(s.History, new UpdateHistoryEntry(Now, previous, target, "Failed", message))
        });
        return RunOutcome.Failed;
    }

    /// <summary>
    /// Polls the running Web server until it reports the expected version healthy, the window
    /// closes, or the host goes away (cancellation = "no verdict", the caller decides). Every
    /// failure the HTTP client can throw at a restarting listener is "not yet", because the window
    /// is what bounds this loop. <see cref="ProbeInterval"/> is a property (and internal) for one
    /// reason only: the tests run that loop for the full window with a fake clock.
    /// </summary>
    async Task<bool> WaitHealthyAsync(string version, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = _time.GetUtcNow() + timeout;
        // Each probe plus ProbeInterval can carry the last attempt past the deadline. With a 60s
        // timeout and a 2s interval there are at most about 30 probes.
        while (_time.GetUtcNow() < deadline)
        {
            var p = await SafeProbeAsync(ct);
            if (p.Healthy && string.Equals(p.Version, version, StringComparison.Ordinal))
                return true;
            // The delay runs on the injected TimeProvider, so a fake clock advances the loop
            // without real waiting.
            await Task.Delay(ProbeInterval, _time, ct);
        }
        return false;
    }

    /// <summary>
    /// One health probe that treats every failure it can throw at a restarting service as "not
    /// yet": a connection refused while the listener is down, a read that never comes, and a
    /// reply that is not the expected JSON (an intermediary's HTML 502, an empty 200, a body cut
    /// off mid-stream). The deadline in <see cref="WaitHealthyAsync"/> bounds how long this may
    /// answer "not yet": past it, the rollback logic is unchanged.
    /// </summary>
    async Task<ServiceProbe> SafeProbeAsync(CancellationToken ct)
    {
        try { return await _probe.ProbeAsync(ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or JsonException or IOException) { return new(false, null, false); }
    }

    void ApplyRequest()
    {
        if (!_files.RequestPending) return;
        var r = _files.ReadRequest();
        // The request file is deleted before it is applied, so an unreadable one is dropped rather
        // than retried on every pass.
        _files.DeleteRequest();                       // gone whether or not it was good
        if (r is null)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, "Ignored {File}: not a valid update request", _files.RequestFile);
            return;
        }
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Request '{Action}' {Version} by {By}", r.Action, r.Version, r.RequestedBy);
        Report(s => r.Action switch
        {
            "approve" => s with { ApprovedVersion = r.Version, SkippedVersion = s.SkippedVersion == r.Version ? null : s.SkippedVersion},
            "skip" => s with { SkippedVersion = r.Version, ApprovedVersion = s.ApprovedVersion == r.Version ? null : s.ApprovedVersion },
            "unskip" => s with { SkippedVersion = null },
            "retry" => s with { BadVersions = [.. s.BadVersions.Where(v => v != r.Version)] },
            _ => s
        });
    }

    /// <summary>
    /// Copies the SQLite database and its write-ahead log into a new pre-update folder. Returns the
    /// backup directory, or null when there is no database to back up.
    /// </summary>
    string? BackupData(ReleaseManifest m)
    {
        var version = m.Version;
        var db = _data?.SqliteFile;
        if (db is null || !File.Exists(db)) return null;
        RequireRealDataFiles(m);

        // Example name: version 1.4.0 at 2024-05-01 13:02:07 UTC gives
        // "pre-1.4.0-20240501-130207". It has one-second resolution, which is why a clash is
        // possible.
        var name = "pre-" + version + "-" + _time.GetUtcNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var dir = Path.Combine(_data!.BackupDir, name);
        // Two updates to the same version within the same second compute the same name.
        // The second backup would then overwrite the first in place, and the first install's
        // rollback restores the SECOND version's pre-update snapshot over its own files: the one
        // path that turns a rollback into a second, unrelated outage. Creation itself fails on an
        // existing directory, and a name that exists is never reused.
        if (Directory.Exists(dir) || SafeFiles.IsLink(dir))
            throw new UnsafePathException(dir + " exists already; the pre-update backup is"
                + " only ever written to a new folder.");
        Directory.CreateDirectory(dir);
        // This is checked again after creation, so a link that appears between the check and
        // CreateDirectory still stops the backup before any copy.
        SafeFiles.RequireNotLink(dir);

        void copy(string source)
        {
            if (!File.Exists(source)) return;
            // File.Copy does not overwrite, so a file that already exists in the fresh folder
            // makes the backup fail rather than mix snapshots.
            File.Copy(source, Path.Combine(dir, Path.GetFileName(source)));
        }
        copy(db);
        // The WAL is copied right after the database so the pair restores together. A missing WAL
        // is skipped.
        copy(db + "-wal");
        // Big rewrites (for example re-chunking the content store) keep the original blob version:
        // without this copy a restore would make a large part of the database point at bytes that no
        // longer exist. Only done when the migration says it needs it, the folder can get huge.
        if (m.Migration?.BackupBlobs == true)
            copy(_data.BlobFile ?? "");
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Pre-update backup written to {Dir}", dir);
        return dir;
    }

    void RequireRealDataFiles(ReleaseManifest m)
    {
        var db = _data?.SqliteFile;
        if (db is null)
            return;

        SafeFiles.RequireNotLink(db);
        SafeFiles.RequireNotLink(db + "-wal");
        SafeFiles.RequireNotLink(_data!.BackupDir);

        // A blob rewrite (`BackupBlobs`) is immediately followed by a full content-store copy. A
        // data directory that is really a cross-boundary alias must be refused now, while nothing
        // has been downloaded yet; dying inside that backup would leave the same rollback problems
        // with fewer hints.
        if (m.Migration?.BackupBlobs == true && _data.BlobFile is { } blob)
            SafeFiles.RequireNotLink(blob);
    }

    /// <summary>
    /// Put a database back in place. The write-ahead log goes with it: the old binary applies
    /// only what is in the snapshot at start, a leftover WAL from the failed run is either
    /// replayed on top of the wrong base or rejected as not matching the database at all.
    /// </summary>
    static void RestoreSqlite(string backupDir, string db)
    {
        var snapshot = Path.Combine(backupDir, Path.GetFileName(db));
        var wal = snapshot + "-wal";
        // A data directory that is really an alias must never send this write-then-delete path out
        // of the data tree; the service is already stopped, so failing here is safe and final.
        SafeFiles.RequireNotLink(backupDir);
        SafeFiles.RequireNotLink(snapshot);
        SafeFiles.RequireNotLink(wal);
        // The database, its WAL and its shared-memory file are all cleared first, links included.
        // File.Copy without overwrite would fail on a leftover file, and a stale -shm would
        // describe a log that no longer exists.
        foreach (var extra in new[] { "", "-wal", "-shm" })
            if (File.Exists(db + extra) || SafeFiles.IsLink(db + extra))
                File.Delete(db + extra);
        // This throws when the snapshot is missing. The caller turns that into the "Rollback
        // FAILED" report instead of starting the service on a half-restored database.
        File.Copy(snapshot, db);
        if (File.Exists(wal)) File.Copy(wal, db + "-wal");
        // The service runs as its own account, this runs as root: without this the next start
        // cannot open the database and the rollback still leaves Cyrerix down.
        FileOwnership.MatchParent(db, db + "-wal");
    }

    /// <summary>
    /// Keeps the newest pre-update backups (at least one) and removes the rest. A backup folder
    /// that is a link is only unlinked, never followed.
    /// </summary>
    void PruneBackups()
    {
        if (_data is null || !Directory.Exists(_data.BackupDir) || SafeFiles.IsLink(_data.BackupDir))
            return;
        // Newest first by creation time. Math.Max keeps at least one backup, even when KeepBackups
        // is zero or negative: with KeepBackups = 3 and five folders, the two oldest are removed.
        var old = new DirectoryInfo(_data.BackupDir).GetDirectories("pre-*")
            .OrderByDescending(d => d.CreationTimeUtc)
            .Skip(Math.Max(1, _options.KeepBackups));
        foreach (var dir in old)
        {
            // A folder that is a reparse point is removed as a link only, with no recursion, so
            // pruning never deletes what the link points at.
            if ((dir.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                TryDelete(dir.FullName);
            }
            else
            {
                try { dir.Delete(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    // -------------------------------------------------------------------------
    // helpers

    DateTime Now => _time.GetUtcNow().UtcDateTime;

    void Report(Func<UpdateStatus, UpdateStatus> change)
    {
        // The role, mode, channel, window and timestamp are reapplied on every report, so a change
        // to options shows up on the next write whatever the change function returns.
        _status = change(_status) with
        {
            Role = _options.Role.ToString(),
            Mode = _options.EffectiveMode.ToString(),
            Channel = _options.Channel,
            Window = _options.Window,
            UpdatedUtc = Now
        };
        try { _files.WriteStatus(_status); }
        // A failed write is losing today's progress report, never a reason to stop the pass that
        // is doing the work.
        catch (IOException e) { Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_log, e, "Could not write {File}", _files.StatusFile); }
    }

    internal void ReportNextCheck(DateTime nextUtc)
        => Report(s => s with { NextCheckUtc = nextUtc });

    static IReadOnlyList<UpdateHistoryEntry> Append(IReadOnlyList<UpdateHistoryEntry> h, UpdateHistoryEntry e)
        => [.. h.Prepend(e).Take(30)];

    static IReadOnlyList<string> AddBad(IReadOnlyList<string> bad, string? v)
        => bad.Contains(v!) ? bad : [.. bad.Append(v!).TakeLast(20)];

    static bool Matches(string file, ReleaseArtifact a)
    {
        try { ManifestVerifier.VerifyArtifact(file, a); return true; }
        catch (UpdateException) { return false; }
    }

    /// <summary>The archive's own file name, or a safe one derived from the release asset name matrix.</summary>
    static string ArchiveName(string url, string rid, string version)
    {
        // The URL's path is used, so a query string does not leak into the file name. Input that
        // is not an absolute URI is treated as a path.
        var name = Path.GetFileName(Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.LocalPath : url);
        return string.IsNullOrEmpty(name)
            ? $"cyrerix-{rid}-{version}{(rid.StartsWith("win", StringComparison.Ordinal) ? ".zip" : ".tar.gz")}"
            : name;
    }

    /// <summary>
    /// The running build's own version, from the install layout (…/releases/&lt;version&gt;/).
    /// Any other location yields null.
    /// </summary>
    static string? RunningVersion()
    {
        var dir = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        // This returns null when not running from releases/<version>/. RunOnceAsync then shows the
        // channel name as the installed version.
        if (dir.Parent?.Name != "releases") return null;
        return dir.Name;
    }

    static void TryDelete(string dir)
    {
        // Failures are ignored. A leftover folder is cleaned up on a later run or pruning, and it
        // never fails an install that has already succeeded.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
