using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Updater;

/// <summary>
/// Runs <c>Cyrerix --preflight</c> against a snapshot of the database.
/// </summary>
/// <remarks>
/// The database is copied and the new binary runs against that copy, so nothing the new version
/// does to it can touch the live database. A failure here is reported before anything is committed.
/// </remarks>
public sealed class DatabasePreflight : IPreflight
{
    /// <summary>Long enough to open the database and check the migration history, not to migrate it.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(20);

    private readonly DataFiles _data;
    private readonly string _scratchRoot;
    private readonly ILogger _log;

    public DatabasePreflight(DataFiles data, string scratchRoot, ILogger log)
    {
        _data = data;
        _scratchRoot = scratchRoot;
        _log = log;
    }

    public async Task RunAsync(string newExecutable, string version, CancellationToken ct)
    {
        // The random suffix keeps two preflights of the same version from sharing a scratch
        // directory.
        string scratch = Path.Combine(_scratchRoot, $"preflight-{version}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(scratch);
        try
        {
            if (_data.SqliteFile is { } sqlite && File.Exists(sqlite))
            {
                // A link is refused rather than copied: the copy below would follow it out of the
                // data directory.
                if (SafeFiles.IsLink(sqlite))
                    throw new UpdateException($"{sqlite} is a symbolic link; the updater does not follow links in the data directory.");
                // Backing up rather than copying the file, so the snapshot is read through SQLite
                // and stays consistent with the live database.
                Services.DatabaseBackup.BackupSqlite(sqlite, Path.Combine(scratch, "cyrerix.db"));
                // A tool running as root writes these as root. Match their owner to the original, or
                // the service that owns them fails to open its own database.
                FileOwnership.MatchParent(sqlite + "-wal", sqlite + "-shm");
            }

            var psi = new ProcessStartInfo(newExecutable)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("--preflight");
            // The new binary sees only the scratch copy as its data directory, so whatever it
            // writes during preflight stays out of the live data.
            psi.Environment["CYRERIX_DATA_DIR"] = scratch;
            psi.WorkingDirectory = Path.GetDirectoryName(newExecutable);

            Stopwatch clock = Stopwatch.StartNew();
            using Process p = Process.Start(psi) ?? throw new UpdateException("Could not start the new binary.");
            // Both streams are read while waiting, because a child that fills an unread pipe
            // blocks and would never exit.
            Task<string> stdout = p.StandardOutput.ReadToEndAsync(ct);
            Task<string> stderr = p.StandardError.ReadToEndAsync(ct);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            // The timeout token is linked to the caller's, so the filter below tells a timeout
            // apart from the caller cancelling; only a timeout kills the process here.
            try { await p.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The migration is outside its expected shape, or stuck. It is killed and the old
                // service still running — which is why it had not been stopped yet.
                p.Kill(entireProcessTree: true);
                throw new UpdateException($"Preflight did not finish within {Timeout.TotalMinutes:0} minutes.");
            }

            string output = await stdout + await stderr;
            // Both a zero exit code and the marker text are required, so a binary that exits
            // cleanly without reporting success still fails.
            if (p.ExitCode != 0 || !output.Contains("PREFLIGHT OK", StringComparison.Ordinal))
                throw new UpdateException($"exit code {p.ExitCode}. Last output: {Tail(output)}");

            _log.LogInformation("Preflight of {Version} passed in {Seconds:0.0} s", version, clock.Elapsed.TotalSeconds);
        }
        finally
        {
            // Best-effort: a surviving scratch directory is not worth failing the pull.
            try { Directory.Delete(scratch, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Keeps the last 600 characters, where the failure is most likely reported; shorter output is
    /// only trimmed.
    /// </summary>
    private static string Tail(string s) => s.Length > 600 ? "…" + s[^600..].Trim() : s.Trim();
}
