using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// Delivery of outbound notifications, read once at startup
/// (<c>appsettings.json</c>, section <c>Outbox</c>, plus
/// <c>Rules:OutboundWorkers</c>).
/// </summary>
/// <remarks>
/// Retention is deliberately longer than a single off-hours weekend: a secret
/// guessed late on Friday must still reach a mail when the admin is back on
/// Monday, while a secret guessed six months ago is not worth a page.
/// </remarks>
public sealed class OutboxOptions
{
    /// <summary>Whether the queue drains at all.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>How long a mail keeps being retried before it is given up on.</summary>
    public TimeSpan MailLifetime { get; init; } = TimeSpan.FromHours(24);

    /// <summary>How long a webhook keeps being retried before it is given up on.</summary>
    public TimeSpan WebhookLifetime { get; init; } = TimeSpan.FromHours(6);

    /// <summary>Wait before the first retry.</summary>
    public TimeSpan FirstRetry { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Cap on the wait between retries.</summary>
    public TimeSpan MaxRetry { get; init; } = TimeSpan.FromMinutes(15);

    /// <summary>How many deliveries run in parallel for each transport.</summary>
    public int Workers { get; init; } = 8;

    /// <summary>How long Sent rows are kept before the cleanup removes them.</summary>
    public TimeSpan KeepSent { get; init; } = TimeSpan.FromDays(7);

    /// <summary>How long a failed delivery is kept around to be inspected in the admin UI.</summary>
    public TimeSpan KeepFailed { get; init; } = TimeSpan.FromDays(30);

    /// <summary>How long shutdown waits for the in-flight attempts to finish.</summary>
    public TimeSpan ShutdownGrace { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Pending longer than this flips the health check to Degraded - the
    /// signal that the admin inbox (or the receiving channel) is broken.
    /// </summary>
    public TimeSpan HealthPendingAge { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>The lifetime of one row, by what is behind it.</summary>
    public TimeSpan LifetimeOf(Models.OutboundDeliveryKind kind) =>
        kind == Models.OutboundDeliveryKind.Webhook ? WebhookLifetime : MailLifetime;

    /// <summary>
    /// The wait before the next attempt after <paramref name="attempts"/>
    /// failures - 5 s, 10 s, 20 s ... capped at <see cref="MaxRetry"/>.
    /// </summary>
    public TimeSpan BackoffAfter(int attempts)
    {
        // The first retry (attempts = 1) waits FirstRetry, and zero or negative counts are treated
        // the same way. The clamp at 30 keeps Math.Pow finite, so a long failure streak cannot
        // overflow the product.
        var exponent = Math.Clamp(attempts - 1, 0, 30);
        // This is computed in double ticks because 2^30 times a long tick count could overflow.
        // For example, attempts = 4 with a 5 s FirstRetry gives 5 s * 2^3 = 40 s.
        var wait = FirstRetry.Ticks * Math.Pow(2, exponent);
        // The cap is checked before converting back to long, so a huge double is never cast. With
        // the defaults, attempts = 9 gives 5 s * 256 = 21 min 20 s, which becomes 15 min.
        return wait >= MaxRetry.Ticks ? MaxRetry : TimeSpan.FromTicks((long)wait);
    }

    /// <summary>Builds the options from appsettings.</summary>
    public static OutboxOptions From(IConfiguration config)
    {
        // Every key except the worker count lives under Outbox. Missing keys fall back to the
        // defaults of a fresh instance.
        var section = config.GetSection("Outbox");
        // This instance only supplies the defaults, so the property initialisers stay the single
        // source of them.
        var d = new OutboxOptions();
        return new OutboxOptions
        {
            Enabled = section.GetValue("Enabled", true),
            MailLifetime = TimeSpan.FromHours(
                Math.Clamp(section.GetValue("MailRetryHours", d.MailLifetime.TotalHours), 0.01, 24 * 14)),
            WebhookLifetime = TimeSpan.FromHours(
                Math.Clamp(section.GetValue("WebhookRetryHours", d.WebhookLifetime.TotalHours), 0.01, 24 * 14)),
            FirstRetry = TimeSpan.FromSeconds(
                Math.Clamp(section.GetValue("FirstRetrySeconds", d.FirstRetry.TotalSeconds), 1, 3600)),
            MaxRetry = TimeSpan.FromMinutes(
                Math.Clamp(section.GetValue("MaxRetryMinutes", d.MaxRetry.TotalMinutes), 1, 24 * 60)),
            Workers = Math.Clamp(config.GetValue("Rules:OutboundWorkers", 8), 1, 64),
            KeepSent = TimeSpan.FromDays(
                Math.Clamp(section.GetValue("KeepSentDays", d.KeepSent.TotalDays), 0, 365)),
            KeepFailed = TimeSpan.FromDays(
                Math.Clamp(section.GetValue("KeepFailedDays", d.KeepFailed.TotalDays), 0, 365)),
            ShutdownGrace = TimeSpan.FromSeconds(
                Math.Clamp(section.GetValue("ShutdownGraceSeconds", d.ShutdownGrace.TotalSeconds), 0, 120)),
            HealthPendingAge = TimeSpan.FromMinutes(
                Math.Clamp(section.GetValue("HealthPendingMinutes", d.HealthPendingAge.TotalMinutes),
                    1, 24 * 60)),
        };
    }
}
