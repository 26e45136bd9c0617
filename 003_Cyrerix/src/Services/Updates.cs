/*
 * Six event-based notifiers follow one pattern: each exposes a public event and overrides the base
 * Handlers property by splitting that event into its individual subscribers. The UpdateFanout base
 * receives these as an array of async callbacks that take two ints. The incident notifier has
 * one-int handlers and wraps each one so it fits the same shape. UpdateNotifier is a hosted
 * background loop. On each pass it reads the updater's status file and compares it with a small
 * JSON marker kept beside it. It then emails administrators about a newly awaited version and each
 * new install outcome, and rewrites the marker so nothing is mailed twice.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services;

/// <summary>
/// Notifies handlers when a sensor is updated.
/// </summary>
public sealed class SensorUpdateService : UpdateFanout
{
    public SensorUpdateService(ILogger<SensorUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(SensorUpdateService), lifetime)
    { }

    public event Func<int, int, Task>? SensorUpdated;

    /// <summary>
    /// GetInvocationList returns a snapshot of the subscribers at the moment the property is read,
    /// one delegate per handler. With no subscribers, the null-conditional makes the property null.
    /// </summary>
    protected override Func<int, int, Task>[] Handlers =>
        SensorUpdated?.GetInvocationList().Cast<Func<int, int, Task>>().ToArray();
}

/// <summary>
/// Notifies handlers when per-tenant snapshot paths need rebuilding.
/// </summary>
public sealed class SnapshotUpdateService : UpdateFanout
{
    public SnapshotUpdateService(ILogger<SnapshotUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(SnapshotUpdateService), lifetime)
    { }

    public event Func<int, int, Task>? SnapshotUpdated;

    protected override Func<int, int, Task>[] Handlers =>
        SnapshotUpdated?.GetInvocationList().Cast<Func<int, int, Task>>().ToArray();
}

/// <summary>Notifies handlers when a clip is created or updated.</summary>
public sealed class ClipUpdateService : UpdateFanout
{
    public ClipUpdateService(ILogger<ClipUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(ClipUpdateService), lifetime)
    { }

    public event Func<int, int, Task>? ClipUpdated;

    protected override Func<int, int, Task>[] Handlers =>
        ClipUpdated?.GetInvocationList().Cast<Func<int, int, Task>>().ToArray();
}

/// <summary>Notifies dashboard handlers whenever the set of incidents
/// for a tenant changes.</summary>
public sealed class IncidentUpdateService : UpdateFanout
{
    public IncidentUpdateService(ILogger<IncidentUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(IncidentUpdateService), lifetime)
    { }

    public event Func<int, Task>? IncidentsChanged;

    /// <summary>
    /// Lets callers omit the second argument, which is passed to the base as 0 and discarded by the
    /// wrapped handlers anyway.
    /// </summary>
    public Task NotifyAsync(int tenantId) => NotifyAsync(tenantId, 0);

    /// <summary>
    /// Each one-int subscriber is wrapped in a two-int lambda that forwards only the tenant id, so
    /// it matches the other notifiers' handler shape.
    /// </summary>
    protected override Func<int, int, Task>[] Handlers =>
        IncidentsChanged?.GetInvocationList()
            .Cast<Func<int, Task>>()
            .Select(h => (Func<int, int, Task>)((tenantId, _) => h(tenantId)))
            .ToArray();
}

/// <summary>Notifies dashboard handlers when people data changes for a tenant.</summary>
public sealed class PersonUpdateService : UpdateFanout
{
    public PersonUpdateService(ILogger<PersonUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(PersonUpdateService), lifetime)
    { }

    public event Func<int, int, Task>? PersonUpdated;

    protected override Func<int, int, Task>[] Handlers =>
        PersonUpdated?.GetInvocationList().Cast<Func<int, int, Task>>().ToArray();
}

/// <summary>Notifies dashboard handlers when a tenant's arming state changes.</summary>
public sealed class ArmingUpdateService : UpdateFanout
{
    public ArmingUpdateService(ILogger<ArmingUpdateService> logger,
        IHostApplicationLifetime? lifetime = null)
        : base(logger, nameof(ArmingUpdateService), lifetime)
    { }

    public event Func<int, int, Task>? ArmingChanged;

    protected override Func<int, int, Task>[] Handlers =>
        ArmingChanged?.GetInvocationList().Cast<Func<int, int, Task>>().ToArray();
}

/// <summary>
/// System-tenant background watcher that emails every administrator when the
/// updater reports something worth knowing: a new release awaiting approval
/// (once per version, the first time it is seen), or how an installed update
/// finished (once per history entry). Text taken from the updater's status is
/// HTML-escaped before it reaches the body.
/// De-duplication lives in a notifier-owned marker file so the updater's own
/// status schema stays untouched.
/// </summary>
public sealed class UpdateNotifier : BackgroundService
{
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<Data.ApplicationDbContext> _dbFactory;
    private readonly SmtpMailer _mailer;
    private readonly ILogger<UpdateNotifier> _log;
    private readonly ServiceLiveness? _liveness;

    /// <summary>Name of the notification loop.</summary>
    public const string LoopName = "update-notifier";

    public UpdateNotifier(Microsoft.Extensions.Configuration.IConfiguration config,
        Microsoft.EntityFrameworkCore.IDbContextFactory<Data.ApplicationDbContext> dbFactory,
        SmtpMailer mailer, ILogger<UpdateNotifier> log,
        ServiceLiveness? liveness = null)
    {
        _config = config;
        _dbFactory = dbFactory;
        _mailer = mailer;
        _log = log;
        _liveness = liveness;
    }

    protected override async Task ExecuteAsync(System.Threading.CancellationToken ct)
    {
        // The status file and the marker both live in the updater's directory under the configured
        // data directory, resolved once before the loop starts.
        var files = new Updater.UpdateFiles(
            DataPaths.DataDirFrom(_config, AppContext.BaseDirectory));
        var marker = Path.Combine(files.Dir, "notified.json");

        // One iteration is one notification pass.
        await ResilientLoop.RunAsync(LoopName, LoopImportance.Optional,
            TimeSpan.FromMinutes(1), async pass =>
            {
                // Nothing is read or written while mail is unconfigured, so an existing marker
                // stays put and entries recorded in the meantime are still sent once mail works.
                if (!_mailer.IsConfigured) return;
                var status = files.ReadStatus();
                if (status is null) return;
                await CheckAsync(status, marker, pass);
            }, _log, ct, _liveness);
    }

    private async Task CheckAsync(Updater.UpdateStatus status, string marker,
        System.Threading.CancellationToken ct)
    {
        var stored = Read(marker);
        // Without a marker, the baseline is the current time rather than MinValue. History already
        // in the status file therefore counts as seen, so a first run does not mail every past
        // install, and this baseline is persisted at the end of the pass.
        var seen = stored ?? new Notified(null, DateTime.UtcNow);
        var next = seen;

        // 1. An update is waiting for an administrator's approval.
        if (status.State == Updater.UpdaterState.WaitingForApproval &&
            status.AvailableVersion is { } version && version != seen.AvailableVersion)
        {
            // The approval notice fires once per version. If the marker records 1.1 and the status
            // now offers 1.2, one mail is sent and 1.2 is recorded; later passes that still offer
            // 1.2 stay silent.
            var subject = $"Cyrerix {version} is available";
            var body = $"<p>Cyrerix <strong>{Esc(version)}</strong> is available (installed: {Esc(status.InstalledVersion)}). " +
                       $"It will be installed after an administrator approves it.</p>" +
                       (status.AvailableNotes is { } notes ? $"<p>Release notes: {Esc(notes)}</p>" : "");
            await SendAsync(subject, body, ct);
            // The version is recorded even when SendAsync returned early for lack of recipients or
            // of a message, so that notice is not repeated.
            next = next with { AvailableVersion = version };
        }

        // 2. Tell administrators how an installation finished; only entries
        // recorded after the last notification are sent.
        foreach (var entry in status.History.Where(
                     h => h.AtUtc > (seen.LastHistoryUtc ?? DateTime.MinValue))
                     .OrderBy(h => h.AtUtc))
        {
            // Entries run oldest first, so after the loop LastHistoryUtc holds the newest
            // timestamp and the strict greater-than filter skips them all next pass. Outcomes
            // other than these three and Installed send nothing but still advance the marker.
            var failed = entry.Outcome is "RolledBack" or "RollbackFailed" or "Failed";
            if (failed)
            {
                var subject = $"Cyrerix update to {entry.ToVersion} failed";
                var body = $"<p>The update from {Esc(entry.FromVersion)} to <strong>{Esc(entry.ToVersion)}</strong> did not complete: " +
                           $"<strong>{Esc(entry.Outcome)}</strong>.</p><p>{Esc(entry.Message ?? "")}</p>" +
                           (entry.Outcome == "RollbackFailed" ? "<p><strong>The service needs attention now.</strong></p>" : "");
                await SendAsync(subject, body, ct);
            }
            else if (entry.Outcome == "Installed")
            {
                var subject = $"Cyrerix updated to {entry.ToVersion}";
                var body = $"<p>Cyrerix was updated from {Esc(entry.FromVersion)} to <strong>{Esc(entry.ToVersion)}</strong>.</p>";
                await SendAsync(subject, body, ct);
            }
            // The marker advances per entry only after its mail is awaited. If a send throws,
            // control leaves before the marker is written, so every notice from this pass,
            // including the approval mail, is evaluated again next pass from the old marker.
            next = next with { LastHistoryUtc = entry.AtUtc };
        }

        // Notified is a record, so != compares its two fields. The file is also written when it
        // was missing or unreadable, which pins the first-run baseline.
        if (stored is null || next != seen) Write(marker, next);
    }

    private async Task SendAsync(string subject, string bodyHtml,
        System.Threading.CancellationToken ct)
    {
        // Recipients are looked up on every send from the tenant set in System:AdminTenantId,
        // defaulting to 1. With no addresses, the mail is skipped silently.
        var to = await SystemAccess.AdminEmailsAsync(_dbFactory,
            _config.GetValue("System:AdminTenantId", 1), ct);
        if (to.Count == 0) return;
        var baseUrl = _config["AppBaseUrl"];
        // The button label and link are added only when AppBaseUrl is set. A trailing slash on it
        // is trimmed so the appended path joins with exactly one slash.
        var html = EmailTemplate.Render(subject, bodyHtml,
            string.IsNullOrWhiteSpace(baseUrl) ? null : "Open updates",
            string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.TrimEnd('/') + "/system/updates");
        var message = _mailer.Build(subject, html, to);
        // A null from Build means no message could be made, and the notice is dropped without
        // logging.
        if (message is null) return;
        await _mailer.SendAsync(message, ct);
        _log.LogInformation("Update notification '{Subject}' sent to {Count} administrator(s)",
            subject, to.Count);
    }

    /// <summary>
    /// HTML-encodes values taken from the status, so markup in versions, notes or messages shows as
    /// text in the body.
    /// </summary>
    private static string Esc(string? s) => System.Net.WebUtility.HtmlEncode(s);

    /// <summary>
    /// Shape of the marker JSON. Its property names become the file's keys, and a null
    /// LastHistoryUtc is read as no history seen.
    /// </summary>
    private sealed record Notified(string? AvailableVersion, DateTime? LastHistoryUtc);

    private static Notified? Read(string file)
    {
        try
        {
            // A missing file and malformed JSON both yield null, which CheckAsync treats as a
            // first run. Other I/O errors propagate to the loop.
            return File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<Notified>(File.ReadAllText(file))
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static void Write(string file, Notified n)
    {
        // Ensures the directory exists. The file is then overwritten whole with the serialized
        // record.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(n));
    }
}
