using System.Text.Json;
using Microsoft.Extensions.Options;
using MimeKit;
using Cyrerix.Models;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// Hands one parked call to the channel it waits on. Built from three existing
/// seams — the <see cref="SmtpMailer"/>, the HTTP client factory and the outbound
/// URL policy — and used for no other delivery. A parked call already carries its
/// recipients.
/// </summary>
public sealed class OutboundDeliverer : IOutboundDeliverer
{
    private readonly SmtpMailer _mailer;
    private readonly IHttpClientFactory _http;
    private readonly OutboundUrlPolicy _urlPolicy;
    private readonly ILogger<OutboundDeliverer> _log;

    public OutboundDeliverer(
        SmtpMailer mailer,
        IHttpClientFactory http,
        OutboundUrlPolicy urlPolicy,
        ILogger<OutboundDeliverer> log)
        => (_mailer, _http, _urlPolicy, _log) = (mailer, http, urlPolicy, log);

    /// <inheritdoc />
    public Task<DeliveryOutcome> DeliverAsync(OutboundDelivery delivery, CancellationToken ct) =>
        delivery.Kind switch
        {
            OutboundDeliveryKind.Email => SendMailAsync(delivery, ct),
            OutboundDeliveryKind.Webhook => SendWebhookAsync(delivery, ct),
            _ => Task.FromResult(DeliveryOutcome.Failed($"unknown delivery kind {(int)delivery.Kind}")),
        };

    /// <summary>
    /// One attempt to the mail server; the queue owns retrying, so the mailer's own
    /// retrying sends are not used here (which would multiply the attempts and keep
    /// the task waiting inside one send). <see cref="SmtpMailer.SendOnceAsync"/>
    /// throws on a failure, which the queue turns into a retry or a failed attempt.
    /// </summary>
    private async Task<DeliveryOutcome> SendMailAsync(OutboundDelivery delivery, CancellationToken ct)
    {
        // A payload that cannot be read is failed rather than retried, since it will not read any
        // better later.
        var mail = Read<OutboundMail>(delivery);
        if (mail is null) return DeliveryOutcome.Failed("the stored message cannot be read");

        // A message with no valid recipient is not retryable — it is Failed like any
        // other permanent disposition.
        var message = _mailer.Build(mail.Subject, mail.Html, mail.To);
        // Only the build can reject recipients. A send failure throws instead and is left to the
        // queue.
        if (message is null) return DeliveryOutcome.Failed("no valid recipient address");

        // This is a single attempt with no retry loop, so one item cannot hold the worker through
        // repeated SMTP tries.
        await _mailer.SendOnceAsync(message, ct);
        return DeliveryOutcome.Sent;
    }

    /// <summary>
    /// The webhook request is rebuilt from the stored call, checked by the URL policy.
    /// The stored body already carries the event's variables. A failure to send
    /// throws, which the queue turns into a retry or a failed attempt.
    /// </summary>
    private async Task<DeliveryOutcome> SendWebhookAsync(OutboundDelivery delivery, CancellationToken ct)
    {
        var hook = Read<OutboundWebhook>(delivery);
        if (hook is null) return DeliveryOutcome.Failed("the stored call cannot be read");

        // A method not on the policy's list is permanent: the stored call cannot change between
        // attempts.
        var method = OutboundUrlPolicy.Method(hook.Method);
        if (method is null)
            return DeliveryOutcome.Failed($"HTTP method {hook.Method} is not allowed");

        // The name is resolved at delivery time, not when the call was queued, so DNS is checked
        // on every attempt.
        var check = await _urlPolicy.CheckResolvedAsync(hook.Url, ct);
        if (check.Uri is null)
        {
            _log.LogWarning(
                "Webhook for rule {RuleId} refused: {Url} — {Reason}",
                delivery.RuleId, RuleActionExecutor.SchemeAndHost(hook.Url), check.Error);
            var why = $"refused by the URL policy: {check.Error}";
            // A name that does not resolve may gain an address later; every other
            // refusal will be refused the same way next time.
            return check.Error?.StartsWith("host does not resolve", StringComparison.Ordinal) == true
                ? DeliveryOutcome.Retry(why)
                : DeliveryOutcome.Failed(why);
        }

        // Build the request and dispose it: the send below can throw before the
        // response is ever disposed.
        using var req = new HttpRequestMessage(method, check.Uri);
        // A pinned connection when the host is allow-listed and resolved; the
        // client's handler must honour it.
        if (check.Addresses is { Length: > 0 })
            req.Options.Set(OutboundUrlPolicy.PinnedAddresses, check.Addresses);
        // A GET never carries the stored body, even when one exists.
        if (method != HttpMethod.Get && hook.Body is not null)
            req.Content = new StringContent(hook.Body, System.Text.Encoding.UTF8, "application/json");
        // Forbidden headers are dropped silently, not failed, so the rest of the call still goes
        // out.
        foreach (var (key, value) in hook.Headers)
            if (!RuleActionExecutor.IsForbiddenHeader(key))
                req.Headers.TryAddWithoutValidation(key, value);

        var client = _http.CreateClient("webhook");

        // With headers-only read the body is never buffered; only the status code is used.
        var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

        using (resp)
        {
            if (resp.IsSuccessStatusCode) return DeliveryOutcome.Sent;

            var why = $"HTTP {(int)resp.StatusCode}";
            // Timeout, rate limit and every server error may clear on a later attempt;
            // any other 4xx is the callee refusing the request, and will again.
            return resp.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                || resp.StatusCode is System.Net.HttpStatusCode.TooManyRequests
                || (int)resp.StatusCode >= 500
                ? DeliveryOutcome.Retry(why)
                : DeliveryOutcome.Failed(why);
        }
    }

    private T? Read<T>(OutboundDelivery delivery) where T : class
    {
        try
        {
            // A payload of the literal "null" also yields null and is failed the same way, without
            // this log line.
            return JsonSerializer.Deserialize<T>(delivery.PayloadJson);
        }
        catch (JsonException e)
        {
            // A payload that serialised once will deserialise again; this is only
            // reachable through a bug or a hand-edited database. Failing the one
            // attempt is better than jamming the queue on an unreadable item.
            _log.LogError(
                "Outbox: delivery {Id} has an unreadable payload ({Reason})", delivery.Id, e.Message);
            return null;
        }
    }
}
