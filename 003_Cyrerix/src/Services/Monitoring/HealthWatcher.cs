using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Watches the health checks and tells the administrators by mail when the state changes.
/// Degraded and Unhealthy alert; the report carries only the worst status.
/// The loop runs only when opted in and mail is configured, and a mail that cannot be sent never
/// takes the process down.
/// </summary>
public sealed class HealthWatcher : BackgroundService
{
    public const string LoopName = "health-watcher";

    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly HealthCheckService _health;
    private readonly IHealthAlertSender _sender;
    private readonly MonitoringOptions _options;
    private readonly ILogger<HealthWatcher> _log;
    private readonly ServiceLiveness? _liveness;
    private readonly TimeProvider _clock;
    private HealthAlertPolicy? _policy;
    private long _started;

    /// <summary>
    /// <paramref name="liveness"/> and <paramref name="clock"/> are optional so the tests can
    /// call <see cref="PassAsync"/> directly without the supervision machinery the host supplies.
    /// </summary>
    public HealthWatcher(HealthCheckService health, IHealthAlertSender sender, IConfiguration config, ILogger<HealthWatcher> log,
                         ServiceLiveness? liveness = null, TimeProvider? clock = null)
    {
        _health = health;
        _sender = sender;
        _log = log;
        _liveness = liveness;
        _clock = clock ?? TimeProvider.System;
        _options = MonitoringOptions.From(config);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.AlertAdmins)
        {
            _log.LogInformation("Health alerts to administrators are switched off (Monitoring:AlertAdmins=false)");
            return;
        }

        if (!_sender.IsConfigured)
        {
            _log.LogInformation("Health alerts to administrators are off: outgoing mail is not configured");
            return;
        }

        // Runs a pass every 30 seconds under supervision; a pass that throws is logged and
        // recorded in the liveness state instead of ending the loop.
        await ResilientLoop.RunAsync(LoopName, LoopImportance.Optional, PollInterval, PassAsync, _log, stoppingToken, _liveness, _clock);
    }

    internal async Task PassAsync(CancellationToken ct)
    {
        // The policy and the start timestamp are created on the first pass, not in the
        // constructor, so elapsed time counts from the first check rather than from construction.
        if (_policy == null)
        {
            _policy = new HealthAlertPolicy(_options.AlertDebounce, _options.AlertReminder);
            _started = _clock.GetTimestamp();
        }

        // The administrator sender picks up its recipients on every pass, so administrators
        // created after the start are told as well.
        if (_sender is AdminHealthAlertSender mail)
        {
            await mail.RefreshRecipientsAsync(ct);
        }

        // The report's overall status is the worst of all entries, so one Degraded check makes the
        // whole report Degraded.
        var report = await _health.CheckHealthAsync(ct);
        // The policy decides debounce and reminders from the elapsed time since the first pass;
        // null means this pass sends nothing.
        var alert = _policy.Observe(report.Status, _clock.GetElapsedTime(_started));
        if (alert == null)
        {
            return;
        }

        var (subject, body) = Compose(alert, report, Environment.MachineName);
        _log.LogWarning("Health {Kind}: {Previous} → {Current}; telling the administrators", alert.Kind, alert.Previous, alert.Current);
        try
        {
            // Cancellation during shutdown is let through by the filter below; every other
            // failure, including a timeout that is not our own cancellation, is only logged.
            await _sender.SendAsync(subject, body, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // No mail is better than a dead watcher. The undelivered attempt is only in the log.
            _log.LogError(ex, "Health alert '{Subject}' could not be sent", subject);
        }
    }

    internal static (string Subject, string Body) Compose(HealthAlert alert, HealthReport report, string machine)
    {
        var subject = alert.Kind switch
        {
            HealthAlertKind.Recovered => $"Cyrerix on {machine} is healthy again",
            HealthAlertKind.Reminder => $"Cyrerix on {machine} is still {Word(alert.Current)}",
            _ => $"Cyrerix on {machine} is {Word(alert.Current)}",
        };

        var body = new System.Text.StringBuilder();
        body.Append(alert.Kind switch
        {
            HealthAlertKind.Recovered => $"<p>The server <strong>{Esc(machine)}</strong> reports healthy again (it was {Word(alert.Previous)}).</p>",
            HealthAlertKind.Reminder => $"<p>The server <strong>{Esc(machine)}</strong> is still <strong>{Word(alert.Current)}</strong>.</p>",
            _ => $"<p>The health of the server <strong>{Esc(machine)}</strong> changed from {Word(alert.Previous)} to <strong>{Word(alert.Current)}</strong>.</p>",
        });

        // Only the checks that are not green: that is what the recipient came for.
        var problems = report.Entries.Where(e => e.Value.Status != HealthStatus.Healthy).ToList();
        if (problems.Count > 0)
        {
            body.Append("<ul>");
            foreach (var (name, entry) in problems)
            {
                // Falls back from the description to the exception type name, so no exception
                // message reaches the mail.
                var detail = entry.Description ?? entry.Exception?.GetType().Name ?? "no description";
                // Check names and details are HTML-encoded because the body is HTML and the detail
                // text can come from any check.
                body.Append($"<li><strong>{Esc(name)}</strong> ({Word(entry.Status)}): {Esc(detail)}</li>");
            }
            body.Append("</ul>");
        }

        // A recovery needs no pointer to the details, since nothing is left to look at.
        if (alert.Kind != HealthAlertKind.Recovered)
        {
            body.Append("<p>The details are on <code>/health</code> for a signed-in user and in the server log.</p>");
        }

        return (subject, body.ToString());
    }

    /// <summary>
    /// The /health answer: the status word, and for a signed-in user each check with its status
    /// and description below it.
    /// </summary>
    public static Task WriteHealthAsync(HttpContext context, HealthReport report)
    {
        var text = new System.Text.StringBuilder(report.Status.ToString());
        if (context.User.Identity?.IsAuthenticated == true)
            foreach (var (name, entry) in report.Entries)
                text.Append($"\n{name}: {entry.Status} - {entry.Description ?? entry.Exception?.GetType().Name ?? "no description"}");
        context.Response.ContentType = "text/plain";
        return context.Response.WriteAsync(text.ToString());
    }

    /// <summary>
    /// HealthStatus names in lower case, for example Degraded becomes "degraded".
    /// </summary>
    private static string Word(HealthStatus status) => status.ToString().ToLowerInvariant();

    /// <summary>
    /// Null encodes to an empty string, so a missing description never throws.
    /// </summary>
    private static string Esc(string? s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}
