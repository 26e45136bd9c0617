/*
 * Builds a rule's notification email and sends it through SmtpMailer. RenderIncidentEmail takes
 * values from the incident when one is given and otherwise from the evaluation context, then turns
 * them into a subject, an HTML body with a details table, an optional link and a trimmed recipient
 * list. SendIncidentEmailAsync renders first, then builds the MIME message and sends it. Each step
 * can return null, and a null at any step ends the send without an exception; the three-argument
 * overload passes a null context to the four-argument one.
 */
using MimeKit;
using Cyrerix.Models;
using Cyrerix.Services.Outbox;

namespace Cyrerix.Services;

/// <summary>
/// Renders and sends the notification emails produced by a rule's email actions.
/// </summary>
public sealed class NotificationService
{
    private readonly ILogger<NotificationService> _log;
    private readonly SmtpMailer _mailer;
    /// <summary>
    /// Empty when PublicUrl.Base returns null; the email is then rendered with no link or button.
    /// </summary>
    private readonly string _appBaseUrl;

    public NotificationService(
        IConfiguration config,
        SmtpMailer mailer,
        ILogger<NotificationService> log)
    {
        _log = log;
        _mailer = mailer;
        _appBaseUrl = PublicUrl.Base(config) ?? "";
    }

    public Task SendIncidentEmailAsync(
        EmailActionConfig cfg,
        Incident incident,
        TimeZoneInfo? timeZone = null) =>
        SendIncidentEmailAsync(cfg, incident, null, timeZone);

    public async Task SendIncidentEmailAsync(
        EmailActionConfig cfg,
        Incident? incident,
        EvaluationContext? ctx,
        TimeZoneInfo? timeZone = null)
    {
        var msg = RenderIncidentEmail(cfg, incident, ctx, timeZone);
        // A null render means no recipients or no SMTP host, and RenderIncidentEmail has already
        // logged the reason.
        if (msg == null)
            return;

        var mime = _mailer.Build(msg.Subject, msg.Html, msg.To);
        // A null MIME message is skipped without a log entry.
        if (mime == null)
            return;
        await _mailer.SendAsync(mime);
        _log.LogInformation("NotificationService: sent email for rule {Rule} to {Count} recipient(s)",
            incident?.RuleName ?? ctx?.RuleName ?? "rule", mime.To.Count);
    }

    /// <summary>
    /// Builds an incident notification email without sending it, rendering times in the given
    /// time zone (UTC when none is given).
    /// </summary>
    public OutboundMail? RenderIncidentEmail(
        EmailActionConfig cfg,
        Incident? incident,
        EvaluationContext? ctx,
        TimeZoneInfo? timeZone = null)
    {
        var displayTz = timeZone ?? TimeZoneInfo.Utc;
        // The time falls back from the incident's TriggeredAt, to the context's clock, to the
        // current UTC time.
        var triggeredAt = incident?.TriggeredAt ?? ctx?.UtcNow ?? DateTime.UtcNow;
        var localTime = triggeredAt.ToTenantTime(displayTz);
        // Renders as "yyyy-MM-dd HH:mm:ss (UTC)" for UTC; any other zone shows its Id in the
        // parentheses.
        var timeText = $"{localTime:yyyy-MM-dd HH:mm:ss} ({(displayTz.Equals(TimeZoneInfo.Utc) ? "UTC" : displayTz.Id)})";
        var ruleName = incident?.RuleName ?? ctx?.RuleName ?? "rule";

        // Counts entries before trimming, so a list of blank addresses passes this check and is
        // rejected at the final return instead.
        if (cfg.To.Count == 0)
        {
            _log.LogDebug("NotificationService: email action has no recipients, skipping");
            return null;
        }

        if (!_mailer.IsConfigured)
        {
            _log.LogWarning(
                "NotificationService: Notifications:Smtp:Host is not configured — email for rule {Rule} not sent",
                ruleName);
            return null;
        }

        var subject = !string.IsNullOrWhiteSpace(cfg.Subject)
            ? cfg.Subject
            : "[Cyrerix] Rule triggered: " + ruleName;

        var detailRows = new List<(string Label, string Value)>
        {
            ("Rule", ruleName)
        };
        // Person-based events get Person and Domain rows; all others get Sensor and Value rows.
        if (incident?.PersonId != null || ctx?.PersonId != null)
        {
            detailRows.Add(("Person", incident?.PersonName ?? ctx?.PersonName ?? ""));
            detailRows.Add(("Domain", incident?.EventDomain ?? ctx?.EventDomain ?? ""));
        }
        else
        {
            detailRows.Add(("Sensor", incident?.SensorName ?? ctx?.SensorName ?? ""));
            var value = incident != null
                ? $"{incident.TriggerValue} {incident.TriggerUnit}"
                : $"{ctx?.Value} {ctx?.Unit}";
            // Trimmed so an empty unit leaves no trailing space, e.g. value 21.5 with no unit
            // gives "21.5".
            detailRows.Add(("Value", value.Trim()));
        }

        if (incident != null)
        {
            detailRows.Add(("Severity", DisplayHelpers.SeverityLabel(incident.Severity)));
            // A count of 1 adds no row; above 1 it pairs with the "ongoing incident" heading
            // below.
            if (incident.EventCount > 1)
                detailRows.Add(("Events", incident.EventCount.ToString()));
        }
        else if (ctx?.EventType != null)
        {
            detailRows.Add(("Event", ctx.EventType));
        }
        detailRows.Add(("Time", timeText));

        var detailsTable = EmailTemplate.DetailsTable(detailRows.ToArray());

        var heading = incident == null
            ? "A rule has been triggered on your Cyrerix installation."
            : incident.EventCount > 1
                ? "An ongoing incident on your Cyrerix installation received a new event."
                : "A rule has opened an incident on your Cyrerix installation.";

        var bodyHtml = "<p style=\"margin:0 0 16px 0;\">" + heading + "</p>" + detailsTable;

        // A custom body replaces the heading and is HTML-encoded, so the rendered template cannot
        // inject markup. Pre-wrap keeps its line breaks, and the details table is still appended.
        if (!string.IsNullOrWhiteSpace(cfg.BodyTemplate))
        {
            var customBody = RuleActionExecutor.RenderTemplate(cfg.BodyTemplate, incident, ctx);
            bodyHtml = "<p style=\"margin:0 0 16px 0; white-space:pre-wrap;\">" +
                       System.Net.WebUtility.HtmlEncode(customBody) + "</p>" +
                       detailsTable;
        }

        // Trimming the trailing slash keeps a base URL ending in "/" from producing a doubled
        // slash before "incidents".
        var link = string.IsNullOrWhiteSpace(_appBaseUrl)
            ? null
            : incident != null
                ? $"{_appBaseUrl.TrimEnd('/')}/incidents/{incident.Id}"
                : _appBaseUrl;

        var html = EmailTemplate.Render(
            "Rule triggered: " + ruleName,
            bodyHtml,
            link == null ? null : incident != null ? "Open incident" : "Open Cyrerix",
            link);

        // Blank entries are dropped and the rest trimmed; if none remain, no mail is produced.
        var recipients = cfg.To
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .ToList();
        return recipients.Count == 0 ? null : new OutboundMail(recipients, subject, html);
    }
}
