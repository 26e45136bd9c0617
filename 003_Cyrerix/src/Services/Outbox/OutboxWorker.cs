using Microsoft.Extensions.Hosting;
using Cyrerix.Models;
using Cyrerix.Services.Monitoring;

namespace Cyrerix.Services.Outbox;

/// <summary>
/// Drains the outbox: every few seconds it hands the due deliveries to the
/// <see cref="IOutboundDeliverer"/>, up to <see cref="OutboxOptions.Workers"/> at once per transport,
/// and records each outcome. Once an hour it deletes the rows kept long enough. On shutdown no new
/// attempt starts, and the running ones get <see cref="OutboxOptions.ShutdownGrace"/> to finish; an
/// attempt cut short stays pending and runs again after the restart.
/// </summary>
public sealed class OutboxWorker : BackgroundService
{
    public const string LoopName = "outbox";

    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);

    private readonly OutboxStore _store;
    private readonly IOutboundDeliverer _deliverer;
    private readonly OutboxOptions _options;
    private readonly ILogger<OutboxWorker> _log;
    private readonly ServiceLiveness? _liveness;
    private readonly TimeProvider _clock;
    private long? _lastCleanup;

    public OutboxWorker(OutboxStore store, IOutboundDeliverer deliverer, OutboxOptions options, ILogger<OutboxWorker> log,
                        ServiceLiveness? liveness = null, TimeProvider? clock = null)
    {
        _store = store;
        _deliverer = deliverer;
        _options = options;
        _log = log;
        _liveness = liveness;
        _clock = clock ?? TimeProvider.System;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            _log.LogInformation("The outbox is not drained (Outbox:Enabled=false); notifications stay pending");
            return;
        }

        await ResilientLoop.RunAsync(LoopName, LoopImportance.Required, Poll, PassAsync, _log, stoppingToken, _liveness, _clock);
    }

    internal async Task PassAsync(CancellationToken stopping)
    {
        // Attempts run on their own token, cancelled only ShutdownGrace after stopping.
        using var attempts = new CancellationTokenSource();
        using var grace = stopping.Register(() => attempts.CancelAfter(_options.ShutdownGrace));

        while (!stopping.IsCancellationRequested)
        {
            var due = await _store.DueAsync(_options.Workers * 4, stopping);
            if (due.Count == 0) break;

            await Task.WhenAll(due.GroupBy(d => d.Kind).Select(kind =>
                Parallel.ForEachAsync(kind, new ParallelOptions { MaxDegreeOfParallelism = _options.Workers },
                    async (delivery, _) => await AttemptAsync(delivery, stopping, attempts.Token))));
        }

        if (_lastCleanup is null || _clock.GetElapsedTime(_lastCleanup.Value) >= CleanupInterval)
        {
            _lastCleanup = _clock.GetTimestamp();
            var removed = await _store.CleanupAsync(stopping);
            if (removed > 0)
                _log.LogInformation("Outbox: {Count} old deliveries deleted", removed);
        }
    }

    private async Task AttemptAsync(OutboundDelivery delivery, CancellationToken stopping, CancellationToken ct)
    {
        if (stopping.IsCancellationRequested) return;

        DeliveryOutcome outcome;
        try
        {
            outcome = await _deliverer.DeliverAsync(delivery, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cut short by the shutdown: left pending, so it is tried again after the restart.
            return;
        }
        catch (Exception ex)
        {
            // A send that throws (transport, timeout, mail server) gets another try.
            outcome = DeliveryOutcome.Retry(ex.Message);
        }

        if (outcome.Result != DeliveryResult.Sent)
            _log.LogWarning("Outbox: {Kind} delivery {Id} for rule {RuleId} not sent ({Result}): {Error}",
                delivery.Kind, delivery.Id, delivery.RuleId, outcome.Result, outcome.Error);
        await _store.RecordAsync(delivery, outcome, CancellationToken.None);
    }
}
