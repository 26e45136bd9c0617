using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// The durable outbox: <see cref="OutboundDelivery"/> rows written with the rule's firing and
/// worked off by <see cref="OutboxWorker"/>, so a mail or webhook survives a restart and is retried
/// with backoff until it is sent or its lifetime is up.
/// </summary>
public sealed class OutboxStore
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly OutboxOptions _options;
    private readonly TimeProvider _time;

    public OutboxStore(IDbContextFactory<ApplicationDbContext> dbFactory, OutboxOptions options, TimeProvider time)
    {
        _dbFactory = dbFactory;
        _options = options;
        _time = time;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>A pending mail; the recipients are its target.</summary>
    public static OutboundDelivery Mail(int tenantId, OutboundMail mail, int? ruleId, int? incidentId) => new()
    {
        TenantId = tenantId,
        Kind = OutboundDeliveryKind.Email,
        State = OutboundDeliveryState.Pending,
        Target = string.Join(", ", mail.To),
        PayloadJson = JsonSerializer.Serialize(mail),
        RuleId = ruleId,
        IncidentId = incidentId,
    };

    /// <summary>A pending webhook; the host is its target, so the URL with its tokens is not shown.</summary>
    public static OutboundDelivery Webhook(int tenantId, OutboundWebhook hook, string host, int? ruleId, int? incidentId) => new()
    {
        TenantId = tenantId,
        Kind = OutboundDeliveryKind.Webhook,
        State = OutboundDeliveryState.Pending,
        Target = host,
        PayloadJson = JsonSerializer.Serialize(hook),
        RuleId = ruleId,
        IncidentId = incidentId,
    };

    /// <summary>Stores the rows in one save: all of them or none. Each is due at once.</summary>
    public async Task EnqueueAsync(IReadOnlyCollection<OutboundDelivery> rows, CancellationToken ct = default)
    {
        var now = Now;
        foreach (var row in rows)
        {
            row.CreatedAt = now;
            row.NextAttemptAt = now;
        }
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        db.OutboundDeliveries.AddRange(rows);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Pending rows whose next attempt is due, oldest due first.</summary>
    public async Task<List<OutboundDelivery>> DueAsync(int max, CancellationToken ct)
    {
        var now = Now;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.OutboundDeliveries.AsNoTracking()
            .Where(d => d.State == OutboundDeliveryState.Pending && d.NextAttemptAt <= now)
            .OrderBy(d => d.NextAttemptAt)
            .Take(max)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Records one attempt. A retry past the row's lifetime is given up, as Failed; otherwise it
    /// waits out the backoff.
    /// </summary>
    public async Task RecordAsync(OutboundDelivery delivery, DeliveryOutcome outcome, CancellationToken ct)
    {
        var now = Now;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var row = await db.OutboundDeliveries.FirstOrDefaultAsync(d => d.Id == delivery.Id, ct);
        if (row is null) return;

        row.Attempts++;
        row.LastAttemptAt = now;
        row.LastError = outcome.Error;
        var result = outcome.Result;
        if (result == DeliveryResult.Retry)
        {
            var next = now + _options.BackoffAfter(row.Attempts);
            if (next - row.CreatedAt > _options.LifetimeOf(row.Kind))
                result = DeliveryResult.Failed;
            else
                row.NextAttemptAt = next;
        }
        if (result == DeliveryResult.Sent)
            (row.State, row.CompletedAt) = (OutboundDeliveryState.Sent, now);
        else if (result == DeliveryResult.Failed)
            (row.State, row.CompletedAt) = (OutboundDeliveryState.Failed, now);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>Deletes sent rows after <see cref="OutboxOptions.KeepSent"/> and failed ones after <see cref="OutboxOptions.KeepFailed"/>.</summary>
    public async Task<int> CleanupAsync(CancellationToken ct)
    {
        var now = Now;
        var sentBefore = now - _options.KeepSent;
        var failedBefore = now - _options.KeepFailed;
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        return await db.OutboundDeliveries
            .Where(d => (d.State == OutboundDeliveryState.Sent && d.CompletedAt < sentBefore)
                     || (d.State == OutboundDeliveryState.Failed && d.CompletedAt < failedBefore))
            .ExecuteDeleteAsync(ct);
    }

    public async Task<OutboxStats> StatsAsync(CancellationToken ct = default)
    {
        var hourAgo = Now.AddHours(-1);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var pending = db.OutboundDeliveries.Where(d => d.State == OutboundDeliveryState.Pending);
        return new OutboxStats(
            await pending.CountAsync(ct),
            await pending.MinAsync(d => (DateTime?)d.CreatedAt, ct),
            await db.OutboundDeliveries.CountAsync(d => d.State == OutboundDeliveryState.Failed && d.CompletedAt >= hourAgo, ct),
            await db.OutboundDeliveries.CountAsync(d => d.State == OutboundDeliveryState.Sent && d.CompletedAt >= hourAgo, ct));
    }
}
