using System.Data.Common;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services.Arming;
using Cyrerix.Services.Devices;
using Cyrerix.Services.Outbox;

namespace Cyrerix.Services;

/// <summary>
/// Carries out a rule's actions once the rule has fired.
///
/// <para>Quick local actions (setting or clearing a variable, suppressing or escalating an incident,
/// device commands, arming and disarming) run on the calling thread. Slow external actions (e-mail,
/// webhook, SMS, zone control) leave the caller: e-mails and webhooks go through the tenant's outbox
/// when one is available, the rest through the in-process background queue.
/// SMS has no provider yet and is only logged.
/// </para>
/// </summary>
public sealed class RuleActionExecutor
{
    /// <summary>The single client for the outbound webhooks.</summary>
    public const string WebhookClientName = "webhook";

    /// <summary>
    /// The default body of a webhook.
    /// <para>Deliberately a hand-written JSON template with placeholders instead of a
    /// serialized object: the placeholders are filled from the actual values (escaped for strings,
    /// invariant for numbers), so the structure of the JSON stays fixed.</para>
    /// </summary>
    private const string DefaultWebhookBody =
        """
        {"incident":{"id":"{{incident.id}}","rule":"{{incident.rule}}","domain":"{{incident.domain}}","severity":"{{incident.severity}}","triggeredAt":"{{incident.triggeredAt}}"},"event":{"type":"{{event.type}}","nature":"{{event.nature}}","source":"{{event.source}}","value":"{{event.value}}","at":"{{event.at}}"}}
        """;

    /// <summary>
    /// Headers the rule author may not set on an outbound request: they control the host,
    /// framing, connection or credentials of the request, which belong to the process.
    /// </summary>
    private static readonly HashSet<string> ForbiddenHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Content-Length", "Transfer-Encoding", "Connection", "Upgrade", "Proxy-Authorization", "Cookie"
    };

    private readonly NotificationService _email;
    private readonly IHttpClientFactory _http;
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly OutboundUrlPolicy _urlPolicy;
    private readonly TenantTimeZones _timeZones;
    private readonly OutboundActionQueue _queue;
    private readonly ILogger<RuleActionExecutor> _log;
    private readonly DeviceControlService? _devices;
    private readonly SensorCache? _sensors;
    private readonly IncidentUpdateService? _incidentUpdates;
    private readonly ArmingService? _arming;
    private readonly OutboxStore? _outbox;

    public RuleActionExecutor(
        NotificationService email,
        IHttpClientFactory http,
        IDbContextFactory<ApplicationDbContext> dbFactory,
        OutboundUrlPolicy urlPolicy,
        TenantTimeZones timeZones,
        OutboundActionQueue queue,
        ILogger<RuleActionExecutor> log,
        DeviceControlService? devices = null,
        SensorCache? sensors = null,
        IncidentUpdateService? incidentUpdates = null,
        ArmingService? arming = null,
        OutboxStore? outbox = null)
    {
        _email = email;
        _http = http;
        _dbFactory = dbFactory;
        _urlPolicy = urlPolicy;
        _timeZones = timeZones;
        _queue = queue;
        _log = log;
        _devices = devices;
        _sensors = sensors;
        _incidentUpdates = incidentUpdates;
        _arming = arming;
        _outbox = outbox;
    }

    /// <summary>
    /// Knows whether an action is a slow external call that goes through the
    /// background queue, or a quick local one that is executed on the calling thread.
    /// </summary>
    internal static bool IsExternal(ActionType type) =>
        type is ActionType.EmailNotification or ActionType.WebhookCall or ActionType.SmsNotification
             or ActionType.ArmZone or ActionType.DisarmZone;

    public async Task ExecuteAsync(
        IReadOnlyList<RuleActionItem> actions,
        Incident? incident,
        EvaluationContext ctx,
        IDictionary<string, string>? variables = null)
    {
        // Local actions — updating a variable, suppressing an incident — run before returning, so
        // that the next evaluation already sees their effect.
        foreach (RuleActionItem action in actions.Where(a => !IsExternal(a.ActionType)))
            await RunLocalAsync(action, incident, ctx, variables);

        // Slow external actions — an e-mail or a webhook — are executed in the background,
        // after the caller has its reply; a remote call can take hundreds of milliseconds.
        List<RuleActionItem> external = actions.Where(a => IsExternal(a.ActionType)).ToList();
        // With only local actions there is nothing to queue or store.
        if (external.Count == 0) return;

        // With an outbox available, e-mails and webhooks are stored there and delivered
        // at least once, even across a restart of the process.
        if (_outbox is not null)
        {
            // Only e-mails and webhooks are stored; without an outbox they fall through to the
            // in-process queue with the rest.
            List<RuleActionItem> durable = external.Where(a => IsDurable(a.ActionType)).ToList();
            if (durable.Count > 0)
            {
                await StoreDeliveriesAsync(durable, incident, ctx);
                // The rest (SMS, …) remains on the best-effort in-process lane.
                external = external.Where(a => !IsDurable(a.ActionType)).ToList();
                // Everything went to the outbox, so no background work is queued.
                if (external.Count == 0) return;
            }
        }

        // The queued work runs after this returns.
        Incident? snapshot = incident;
        // TryEnqueue returns false once the queue is closed; the external actions are then dropped
        // and only logged.
        if (!_queue.TryEnqueue(async ct =>
        {
            foreach (RuleActionItem action in external)
                await RunExternalAsync(action, snapshot, ctx, ct);
        }))
        {
            _log.LogWarning("Outbound actions for rule {RuleId} were not queued: the queue is closed",
                ctx.RuleId);
        }
    }

    /// <summary>
    /// These actions go through the tenant's outbox when there is one, and are delivered
    /// at least once. The rest (SMS, …) have no outbox yet and remain on the
    /// best-effort in-process lane.
    /// </summary>
    internal static bool IsDurable(ActionType type) =>
        type is ActionType.EmailNotification or ActionType.WebhookCall;

    /// <summary>
    /// Stores the action e-mails and webhooks as <see cref="OutboundDelivery"/> rows of the tenant's
    /// outbox. An action that cannot be prepared is logged and skipped.
    /// </summary>
    private async Task StoreDeliveriesAsync(
        List<RuleActionItem> actions, Incident? incident, EvaluationContext ctx)
    {
        var rows = new List<OutboundDelivery>();
        foreach (RuleActionItem action in actions)
        {
            try
            {
                // Only Email and Webhook reach here, because the list was filtered by IsDurable;
                // anything not an e-mail is treated as a webhook.
                OutboundDelivery? row = action.ActionType == ActionType.EmailNotification
                    ? MailDelivery(action.GetConfig<EmailActionConfig>(), incident, ctx)
                    : WebhookDelivery(action.GetConfig<WebhookActionConfig>(), incident, ctx);
                if (row is not null) rows.Add(row);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
            {
                _log.LogError(ex,
                    "RuleActionExecutor: outbound action {Type} could not be prepared for rule {RuleId} / incident {IncidentId}",
                    action.ActionType, ctx.RuleId, incident?.Id);
            }
        }
        // An empty outbox write is skipped when every action was unusable.
        if (rows.Count == 0) return;

        // If storing fails, the notifications are logged as lost and not sent.
        try
        {
            // The rows are stored in one call; if it fails, none of them is stored.
            await _outbox!.EnqueueAsync(rows);
        }
        catch (Exception ex) when (ex is DbUpdateException or DbException or InvalidOperationException)
        {
            _log.LogError(ex,
                "RuleActionExecutor: {Count} notification(s) of rule {RuleId} / incident {IncidentId} could not be stored and are not sent",
                rows.Count, ctx.RuleId, incident?.Id);
        }
    }

    /// <summary>
    /// Produces the tenant e-mail of a rule action of an incident — see
    /// <see cref="NotificationService.RenderIncidentEmail"/>. <c>null</c> if
    /// no message could be rendered.
    /// </summary>
    private OutboundDelivery? MailDelivery(EmailActionConfig cfg, Incident? incident, EvaluationContext ctx)
    {
        OutboundMail? mail = _email.RenderIncidentEmail(
            cfg, incident, ctx, _timeZones.Get(ctx.TenantId));
        return mail is null ? null : OutboxStore.Mail(ctx.TenantId, mail, ctx.RuleId, incident?.Id);
    }

    /// <summary>
    /// Produces the tenant's pending webhook delivery of a rule action. The method must be allowed
    /// and the URL an absolute http or https one; forbidden headers are dropped. The refusal is
    /// logged without the URL, which may carry tokens.
    /// </summary>
    private OutboundDelivery? WebhookDelivery(
        WebhookActionConfig cfg, Incident? incident, EvaluationContext ctx)
    {
        if (string.IsNullOrWhiteSpace(cfg.Url)) return null;

        // The same method check as ExecuteAsync's webhook path, so a stored delivery and a direct
        // send refuse the same methods.
        HttpMethod? method = OutboundUrlPolicy.Method(cfg.Method);
        if (method is null)
        {
            _log.LogWarning("Webhook for rule {RuleId} refused: HTTP method {Method} is not allowed",
                ctx.RuleId, cfg.Method);
            return null;
        }

        // Only the shape of the URL is checked at this point; the outbox stores uri.Host
        // separately for delivery.
        if (!Uri.TryCreate(cfg.Url.Trim(), UriKind.Absolute, out Uri? uri)
            || uri.Scheme is not ("http" or "https"))
        {
            _log.LogWarning("Webhook for rule {RuleId} refused: not an absolute URL (http or https)",
                ctx.RuleId);
            return null;
        }

        // ToDictionary throws on two headers with the same key, and the surrounding catch does not
        // cover that exception.
        Dictionary<string, string> headers = cfg.Headers
            .Where(h => !ForbiddenHeaders.Contains(h.Key))
            .ToDictionary(h => h.Key, h => h.Value);

        // GET: no body (the template of the rule is ignored). The others carry the
        // rendered body, or the incident's default one when the rule has none.
        string? body = method == HttpMethod.Get
            ? null
            : RenderTemplate(cfg.BodyTemplate ?? DefaultWebhookBody, incident, ctx);

        // The method is known not to be null here; the null check above returned early.
        return OutboxStore.Webhook(ctx.TenantId,
            new OutboundWebhook(cfg.Url.Trim(), method!.Method, headers, body),
            uri.Host, ctx.RuleId, incident?.Id);
    }

    /// <summary>
    /// Executes the quick local actions on the calling thread; a failure is logged
    /// without stopping the other actions.
    /// </summary>
    private async Task RunLocalAsync(
        RuleActionItem action,
        Incident? incident,
        EvaluationContext ctx,
        IDictionary<string, string>? variables)
    {
        try
        {
            switch (action.ActionType)
            {
                case ActionType.SetVariable:
                    await SetVariableAsync(action.GetConfig<SetVariableConfig>(), ctx, variables);
                    break;
                case ActionType.ClearVariable:
                    await ClearVariableAsync(action.GetConfig<ClearVariableConfig>(), ctx, variables);
                    break;
                case ActionType.SuppressIncident:
                    // Without an incident there is nothing to suppress — it is not an error.
                    if (incident is not null)
                        await SuppressIncidentAsync(incident, ctx);
                    break;
                case ActionType.EscalateIncident:
                    if (incident is not null)
                        await EscalateIncidentAsync(action.GetConfig<EscalateIncidentConfig>(), incident, ctx);
                    break;
                case ActionType.DeviceCommand:
                    await DeviceCommandAsync(action.GetConfig<DeviceCommandConfig>(), ctx);
                    break;
                case ActionType.ArmPlace:
                    await ArmingAsync(action.GetConfig<ArmPlaceConfig>(), arm: true, ctx);
                    break;
                case ActionType.DisarmPlace:
                    await ArmingAsync(action.GetConfig<ArmPlaceConfig>(), arm: false, ctx);
                    break;
                case ActionType.CreateIncident:
                    break;
                default:
                    _log.LogWarning("RuleActionExecutor: unsupported local action {Type}", action.ActionType);
                    break;
            }
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException or JsonException)
        {
            // The actions are independent; the fault does not take the rest of the scenario with it.
            _log.LogError(ex,
                "RuleActionExecutor: action {Type} failed for rule {RuleId} / incident {IncidentId}",
                action.ActionType, ctx.RuleId, incident?.Id);
        }
    }

    /// <summary>Executes a slow external action — an e-mail or a webhook — with its own context.</summary>
    private async Task RunExternalAsync(
        RuleActionItem action, Incident? incident, EvaluationContext ctx, CancellationToken ct)
    {
        // Each action has its own try, so one failing e-mail or webhook does not stop the others
        // in the same queued work item.
        try
        {
            switch (action.ActionType)
            {
                case ActionType.EmailNotification:
                    await _email.SendIncidentEmailAsync(
                        action.GetConfig<EmailActionConfig>(), incident, ctx, _timeZones.Get(ctx.TenantId));
                    break;
                case ActionType.WebhookCall:
                    await ExecuteWebhookAsync(action.GetConfig<WebhookActionConfig>(), incident, ctx, ct);
                    break;
                case ActionType.SmsNotification:
                    ExecuteSms(action.GetConfig<SmsActionConfig>(), incident, ctx);
                    break;
                case ActionType.ArmZone:
                    await ExecuteZoneControlAsync(action.GetConfig<ZoneControlConfig>(), "arm", ct);
                    break;
                case ActionType.DisarmZone:
                    await ExecuteZoneControlAsync(action.GetConfig<ZoneControlConfig>(), "disarm", ct);
                    break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // the queue is stopping
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or InvalidOperationException
            or MailKit.Net.Smtp.SmtpCommandException or MailKit.Net.Smtp.SmtpProtocolException
            or System.Net.Sockets.SocketException or IOException)
        {
            // The actions are independent: the fault does not take the rest of the scenario with it.
            _log.LogError(ex,
                "RuleActionExecutor: outbound action {Type} failed for rule {RuleId} / incident {IncidentId}",
                action.ActionType, ctx.RuleId, incident?.Id);
        }
    }

    /// <summary>
    /// Request option carrying the addresses checked by the URL policy; the connection is
    /// made only to those addresses, not to a fresh resolution of the host name.
    /// </summary>
    public static HttpRequestOptionsKey<IPAddress[]> PinnedAddresses
        => OutboundUrlPolicy.PinnedAddresses;

    /// <inheritdoc cref="ForbiddenHeaders"/>
    internal static bool IsForbiddenHeader(string name) => ForbiddenHeaders.Contains(name);
    private async Task ExecuteWebhookAsync(
        WebhookActionConfig cfg, Incident? incident, EvaluationContext ctx, CancellationToken ct)
    {
        // A rule without a URL is skipped without a log entry.
        if (string.IsNullOrWhiteSpace(cfg.Url)) return;

        // The method chosen in the rule.
        HttpMethod? method = OutboundUrlPolicy.Method(cfg.Method);
        if (method is null)
        {
            _log.LogWarning("Webhook for rule {RuleId} refused: HTTP method {Method} is not allowed",
                ctx.RuleId, cfg.Method);
            return;
        }

        // Stage 1 (the SSRF gate): the host is resolved HERE, at the moment of use, not when it was saved.
        // The addresses that pass travel in the options of the request and the socket only connects to them
        // (PinnedAddresses, below): a DNS answer that changes to 127.0.0.1 by the time the
        // request is sent has no effect.
        OutboundUrlPolicy.UrlCheck check = await _urlPolicy.CheckResolvedAsync(cfg.Url, ct);
        if (check.Uri is null)
        {
            // LOG WITHOUT THE URL: the path or query may carry a token;
            // scheme + host is enough to identify it.
            _log.LogWarning("Webhook for rule {RuleId} refused: {Url} — {Reason}",
                ctx.RuleId, SchemeAndHost(cfg.Url), check.Error);
            return;
        }
        // The body is rendered even for GET, but it is not sent.
        string body = RenderTemplate(cfg.BodyTemplate ?? DefaultWebhookBody, incident, ctx);

        using var req = new HttpRequestMessage(method!, check.Uri);

        // Pin the checked addresses as the only ones the socket can use.
        if (!(check.Addresses is null || check.Addresses.Length == 0))
            req.Options.Set(PinnedAddresses, check.Addresses);

        // GET: no body. The others carry the rendered body.
        if (method == HttpMethod.Get)
            req.Content = null;
        else
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

        // The rule's headers are added after the content is set; content headers such as
        // Content-Type cannot be added to request headers, so TryAddWithoutValidation ignores them
        // and the JSON type stays.
        foreach ((string key, string value) in cfg.Headers)
        {
            // Blocked names are compared case-insensitively, so "host" is refused as well as
            // "Host".
            if (ForbiddenHeaders.Contains(key)) continue;
            req.Headers.TryAddWithoutValidation(key, value);
        }

        await SendAsync(req, ctx.RuleId, ct);
    }

    private async Task SendAsync(HttpRequestMessage req, int? ruleId, CancellationToken ct)
    {
        // The named client is used so that the handler reading PinnedAddresses applies to webhook
        // and zone-control requests.
        HttpClient client = _http.CreateClient(WebhookClientName);
        using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // A non-success status is only logged; the action is not retried here.
        if (!resp.IsSuccessStatusCode)
            _log.LogWarning("Webhook {Host} returned {Status} for rule {RuleId}",
                req.RequestUri?.Host, resp.StatusCode, ruleId);
    }

    /// <summary>
    /// Scheme + host of an address, for <i>logs and audit messages</i> — never the
    /// path and the query, which are where the tokens live. An address that cannot be parsed is
    /// marked as such.
    /// </summary>
    internal static string SchemeAndHost(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out Uri? uri) && !string.IsNullOrEmpty(uri.Host)
            ? uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)
            : "(invalid URL)";

    /// <summary>
    /// No SMS provider exists to send through: the number of recipients is logged so that the
    /// decision of the scenario can be traced.
    /// </summary>
    private void ExecuteSms(SmsActionConfig cfg, Incident? incident, EvaluationContext ctx)
    {
        _log.LogInformation(
            "SMS action: no provider configured; would send to {Count} recipient(s) for rule {RuleId} / incident {Id}",
            cfg.To.Count, ctx.RuleId, incident?.Id);
    }

    /// <summary>
    /// Sets a variable of the tenant: the key is unique per tenant (a unique database index on
    /// tenant + key). The value can be incremented from the current one, and can expire
    /// after an optional number of minutes.
    /// </summary>
    private async Task SetVariableAsync(
        SetVariableConfig cfg, EvaluationContext ctx, IDictionary<string, string>? variables)
    {
        // A blank key does nothing, and does not count as a failure.
        if (string.IsNullOrWhiteSpace(cfg.Key)) return;
        // Trim at write time so the value matches the case-insensitive unique index (which trims too).
        string key = cfg.Key.Trim();

        using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        // The key was trimmed above; matching the stored rows depends on those rows also having
        // been trimmed when written.
        RuleVariable? existing = await db.RuleVariables.FirstOrDefaultAsync(
            v => v.TenantId == ctx.TenantId && v.Key == key);

        string value = cfg.Value ?? "";
        if (cfg.Operation == VariableOperation.Increment)
        {
            // Increment from the value that is in effect at that moment — an expired one counts as
            // non-existent, so that the counter starts again after the period;
            // if the increment is not a number, it counts by 1.
            double current = existing is not null
                && (existing.ExpiresAt is null || existing.ExpiresAt > ctx.UtcNow)
                && double.TryParse(existing.Value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double c)
                ? c
                : 0;
            // A blank or non-numeric increment counts as 1; cfg.Value is parsed as given, so ""
            // adds 1, not 0.
            double add = double.TryParse(cfg.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double a) ? a : 1;
            // The sum is formatted with invariant culture and at most three decimals, so the
            // stored text parses again on the next increment; e.g. 2.5 + 1 gives "3.5", and 1/3 +
            // 0 gives "0.333".
            value = (current + add).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Every write resets the expiry: a TTL of 0, a negative one or none clears it, so the
        // variable then never expires even if it had a TTL before.
        DateTime? expiresAt = cfg.TtlMinutes is > 0 ? ctx.UtcNow.AddMinutes(cfg.TtlMinutes.Value) : null;

        if (existing is null)
        {
            db.RuleVariables.Add(new RuleVariable
            {
                TenantId = ctx.TenantId,
                Key = key,
                Value = value,
                ExpiresAt = expiresAt,
                UpdatedAt = ctx.UtcNow,
            });
        }
        else
        {
            existing.Value = value;
            existing.ExpiresAt = expiresAt;
            existing.UpdatedAt = ctx.UtcNow;
        }

        try
        {
            // The read and the insert are not atomic; two rules firing at once can both see no row
            // and both insert, and the unique index rejects the second.
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("IX_RuleVariables_TenantKey") ?? false)
        {
            // Someone else created the row between our read and our save: our write wins.
            // A variable with this name then exists with the requested value.
            await db.RuleVariables
                .Where(v => v.TenantId == ctx.TenantId && v.Key == key)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(v => v.Value, value)
                    .SetProperty(v => v.ExpiresAt, expiresAt)
                    .SetProperty(v => v.UpdatedAt, ctx.UtcNow));
        }

        // Propagate so that the rest of the same batch sees the updated variable.
        variables?[key] = value;
    }

    private async Task ClearVariableAsync(
        ClearVariableConfig cfg, EvaluationContext ctx, IDictionary<string, string>? variables)
    {
        if (string.IsNullOrWhiteSpace(cfg.Key)) return;

        using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        // The key is trimmed here as in SetVariableAsync, so a key written with surrounding spaces
        // is still found.
        await db.RuleVariables
            .Where(v => v.TenantId == ctx.TenantId && v.Key == cfg.Key.Trim())
            .ExecuteDeleteAsync();

        // Removed from the batch's dictionary too, so later actions of the same evaluation no
        // longer see the cleared value.
        variables?.Remove(cfg.Key.Trim());
    }

    /// <summary>
    /// Resolves the incident that triggered the evaluation, through a single
    /// ExecuteUpdateAsync. Only resolves (and writes the note) if it was still open —
    /// if it was already closed, the action is a no-op.
    /// </summary>
    private async Task SuppressIncidentAsync(Incident incident, EvaluationContext ctx)
    {
        using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        // The Open filter inside the update makes the check and the write a single statement, so
        // two rules closing the same incident resolve it only once and only one note is written.
        int updated = await db.Incidents
            .Where(i => i.Id == incident.Id && i.TenantId == ctx.TenantId
                        && i.Status == IncidentStatus.Ongoing)
            .ExecuteUpdateAsync(s => s
                .SetProperty(i => i.Status, IncidentStatus.Resolved)
                .SetProperty(i => i.ResolvedAt, ctx.UtcNow)
                .SetProperty(i => i.ResolvedBy, "system:rule")
                .SetProperty(i => i.IsRead, true));
        // The note only exists if the rule really closed the incident.
        if (updated > 0)
        {
            // The caller's Incident object is updated only when the database row changed, so it
            // never shows a resolution that did not happen.
            incident.Status = IncidentStatus.Resolved;
            incident.ResolvedAt = ctx.UtcNow;
            db.IncidentNotes.Add(new IncidentNote
            {
                IncidentId = incident.Id,
                NoteType = IncidentNoteType.Resolution,
                Body = $"Resolved by rule '{ctx.RuleName ?? ctx.RuleId?.ToString() ?? "?"}'.",
                AuthorId = "",
                AuthorName = "System",
                CreatedAt = ctx.UtcNow,
            });
            await db.SaveChangesAsync();

            // Only once the changes are saved are the listeners notified.
            if (_incidentUpdates is not null) await _incidentUpdates.NotifyAsync(ctx.TenantId);
        }
    }

    /// <summary>
    /// Raises the incident's severity and confidence to the configured levels.
    /// It only climbs: a lower or equal level leaves the incident as it is.
    /// </summary>
    private async Task EscalateIncidentAsync(
        EscalateIncidentConfig cfg, Incident incident, EvaluationContext ctx)
    {
        using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        // The tenant filter keeps a rule from touching an incident of another tenant even if the
        // ID matches.
        Incident? row = await db.Incidents
            .FirstOrDefaultAsync(i => i.Id == incident.Id && i.TenantId == ctx.TenantId);
        if (row is null) return;

        bool changed = false;
        // Only a strictly higher level is written; a configured level equal to or below the
        // current one never lowers the incident.
        if (cfg.Severity is { } severity && severity > row.Severity)
        {
            row.Severity = severity;
            changed = true;
        }
        if (cfg.Confidence is { } confidence && confidence > row.Confidence)
        {
            row.Confidence = confidence;
            changed = true;
        }
        // Nothing is saved when neither level rose, which avoids a write for an escalation that
        // already applied.
        if (!changed) return;

        await db.SaveChangesAsync();
        // The caller's copy takes the stored values, so templates rendered later in the same batch
        // show the escalated levels.
        incident.Severity = row.Severity;
        incident.Confidence = row.Confidence;
    }

    /// <summary>
    /// Executes a command on the sensor selected by the rule — or on the outputs of a site
    /// or zone. Errors (no output, invalid argument) are logged without taking down the scenario,
    /// like the rest of the actions.
    /// </summary>
    private async Task DeviceCommandAsync(DeviceCommandConfig cfg, EvaluationContext ctx)
    {
        // Both services are optional constructor arguments; processes without them only log the
        // command.
        if (_devices is null || _sensors is null)
        {
            // The device services are not available in every process.
            _log.LogWarning("Rule {RuleId}: device commands are not available in this process",
                ctx.RuleId);
            return;
        }
        // A target whose required field is missing, such as ByType without a site on the event or
        // without an output type, matches no arm and yields no sensors.
        List<int> targets = cfg.Target switch
        {
            DeviceCommandTarget.Sensor when cfg.SensorId is int id => [id],
            // By site: the cached outputs of the event's site of the given type.
            DeviceCommandTarget.SiteOutputs when ctx.SiteId is int siteId && cfg.OutputType is { } t =>
                _sensors.All.Where(s => s.TenantId == ctx.TenantId && s.SiteId == siteId && s.Type == t)
                            .Select(s => s.Id).ToList(),
            // By zone: every output the zone holds at any site of the tenant; `cfg.OutputType`
            // narrows by type — without it, the output must support the command.
            DeviceCommandTarget.ZoneOutputs when cfg.ZoneId is int zoneId =>
                await ZoneOutputIdsAsync(cfg, zoneId, ctx.TenantId),
            _ => [],
        };
        if (targets.Count == 0)
        {
            _log.LogDebug("Rule {RuleId}: device command has no target for this event", ctx.RuleId);
            return;
        }
        var actor = CommandActor.Rule(ctx.TenantId, ctx.RuleId, ctx.RuleName);
        // Commands go one sensor at a time; a refused command is logged and the loop moves on to
        // the next sensor.
        foreach (int sensorId in targets)
        {
            CommandOutcome outcome = await _devices.SendAsync(sensorId, cfg.Command, cfg.Args, actor,
                cfg.RevertAfterSeconds);
            if (!outcome.Accepted)
                _log.LogInformation("Rule {RuleId}: {Command} on sensor {SensorId} not sent: {Error}",
                    ctx.RuleId, cfg.Command, sensorId, outcome.Error);
        }
    }

    /// <summary>
    /// IDs of the tenant's outputs in the zone, filtered by the type of the action, or else
    /// by whether the output supports the command (<see cref="OutputCatalog"/>).
    /// </summary>
    private async Task<List<int>> ZoneOutputIdsAsync(
        DeviceCommandConfig cfg, int zoneId, int tenantId)
    {
        await using ApplicationDbContext db = await _dbFactory.CreateDbContextAsync();
        // With an OutputType only the type is compared; without one an output whose catalog entry
        // cannot be resolved counts as not supporting the command.
        return (await ZoneService.OutputsInZoneAsync(db, tenantId, zoneId))
            .Where(s => cfg.OutputType is { } t ? s.Type == t
                        : OutputCatalog.Resolve(s.Type, s.OutputJson)?.Supports(cfg.Command) == true)
            .Select(s => s.Id)
            .ToList();
    }

    /// <summary>
    /// Arms or disarms a profile. An action without a profile does nothing; a failure
    /// is logged.
    /// </summary>
    private async Task ArmingAsync(ArmPlaceConfig cfg, bool arm, EvaluationContext ctx)
    {
        if (_arming is null)
        {
            _log.LogWarning("Rule {RuleId}: arming is not available in this process", ctx.RuleId);
            return;
        }
        if (cfg.ProfileId is not int profileId)
        {
            _log.LogDebug("Rule {RuleId}: arm / disarm action has no profile", ctx.RuleId);
            return;
        }
        var actor = ArmActor.Rule(ctx.TenantId, ctx.RuleId, ctx.RuleName);
        // Arming is not forced, so a profile that ArmingService refuses stays disarmed and the
        // refusal is only logged.
        ArmingResult result = arm
            ? await _arming.ArmAsync(profileId, actor, confirmBypass: false)
            : await _arming.DisarmAsync(profileId, actor);
        if (!result.Succeeded)
            _log.LogInformation("Rule {RuleId}: {Verb} profile {ProfileId} not done: {Message}",
                ctx.RuleId, arm ? "arming" : "disarming", profileId, result.Message);
    }

    private async Task ExecuteZoneControlAsync(
        ZoneControlConfig cfg, string command, CancellationToken ct)
    {
        // As with the webhook, a missing URL is a silent no-op.
        if (string.IsNullOrWhiteSpace(cfg.Url)) return;

        // Stage 1 (the SSRF gate): the host is resolved at the moment of use, as with the webhook.
        OutboundUrlPolicy.UrlCheck check = await _urlPolicy.CheckResolvedAsync(cfg.Url, ct);
        if (check.Uri is null)
        {
            _log.LogWarning("Zone control '{Command}' refused: {Url} — {Reason}",
                command, SchemeAndHost(cfg.Url), check.Error);
            return;
        }

        // The body is always a JSON object holding only the command word, such as "arm" or
        // "disarm".
        using var req = new HttpRequestMessage(HttpMethod.Post, check.Uri)
        {
            Content = JsonContent.Create(new { command }),
        };
        // The same pinning as the webhook's: the request only goes to the checked addresses.
        if (!(check.Addresses is null || check.Addresses.Length == 0))
            req.Options.Set(PinnedAddresses, check.Addresses);
        // Zone control has no rule ID to pass, so a failing status is logged without one.
        await SendAsync(req, ruleId: null, ct);
    }

    /// <summary>
    /// Renders a template, replacing placeholders with the incident's values.
    /// <para>String values are escaped with the relaxed JavaScriptEncoder for use inside a JSON
    /// string; numeric values and timestamps are invariant (round trip) and raw.</para>
    /// </summary>
    internal static string RenderTemplate(string template, Incident i)
        => RenderTemplate(template, i, null);

    /// <summary>
    /// Renders a plain-text template from the evaluation context alone, without JSON escaping.
    /// </summary>
    internal static string RenderPlainTemplate(string template, EvaluationContext ctx)
        => template
            .Replace("{{incident.rule}}", ctx.RuleName ?? "")
            .Replace("{{incident.sensor}}", ctx.SensorName)
            .Replace("{{incident.domain}}", ctx.EventDomain ?? "")
            .Replace("{{incident.person}}", ctx.PersonName ?? "")
            .Replace("{{incident.value}}",
                ctx.Value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "")
            .Replace("{{incident.unit}}", ctx.Unit)
            .Replace("{{event.type}}", ctx.EventType ?? "")
            .Replace("{{event.source}}", ctx.SensorName)
            .Trim();

    /// <summary>
    /// Version that can also see the evaluation context and takes values from it when
    /// the incident does not carry them, or when there is no incident yet.
    /// </summary>
    internal static string RenderTemplate(
        string template, Incident? i, EvaluationContext? ctx)
    {
        // Numbers use invariant culture, so 12.5 renders "12.5" and never "12,5", and the default
        // body stays parseable in any process culture.
        string Num(double? v) => v?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        // Replacements run in order on the growing string; a value that itself contains another
        // placeholder token such as "{{event.at}}" is substituted again by a later Replace.
        return template
            .Replace("{{incident.id}}", i?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "")
            .Replace("{{incident.rule}}", Esc(i?.RuleName ?? ctx?.RuleName))
            .Replace("{{incident.sensor}}", Esc(i?.SensorName ?? ctx?.SensorName))
            .Replace("{{incident.domain}}", Esc(i?.EventDomain ?? ctx?.EventDomain))
            .Replace("{{incident.severity}}", i?.Severity.ToString() ?? "")
            .Replace("{{incident.confidence}}", i?.Confidence.ToString() ?? "")
            .Replace("{{incident.triggeredAt}}", i?.TriggeredAt.ToString("O") ?? "")
            .Replace("{{incident.value}}", Num(i?.TriggerValue is null ? ctx?.Value : i.TriggerValue))
            .Replace("{{incident.unit}}", Esc(i?.TriggerUnit ?? ctx?.Unit))
            .Replace("{{incident.person}}", Esc(i?.PersonName ?? ctx?.PersonName))
            .Replace("{{event.type}}", Esc(ctx?.EventType))
            .Replace("{{event.nature}}", ctx?.Nature?.ToString() ?? "")
            .Replace("{{event.severity}}", ctx?.EventSeverity?.ToString() ?? "")
            .Replace("{{event.source}}", Esc(ctx?.SensorName))
            .Replace("{{event.value}}", Num(ctx?.Value))
            .Replace("{{event.at}}", ctx?.UtcNow.ToString("O") ?? "");
    }

    /// <summary>Escapa un valor para inserción dentro de una cadena JSON, sin las comillas.</summary>
    internal static string Esc(string? s) => JavaScriptEncoder.UnsafeRelaxedJsonEscaping.Encode(s ?? "");

}
