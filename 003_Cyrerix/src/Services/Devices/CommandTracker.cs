using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>
/// Turns the outcome of an output command into what actually happened, and tells the
/// operator about it. Sending a command is not doing it: the relay may be stuck, or a
/// rule may undo the command a second later.
/// </summary>
/// <remarks>
/// Verdicts per command:
/// <list type="bullet">
/// <item><description>Sent: forwarded towards the device.</description></item>
/// <item><description>Acknowledged: the device took it.</description></item>
/// <item><description>Confirmed: the device's reported state shows the expected outcome.</description></item>
/// <item><description>Unconfirmed: sent, but no confirmation arrived before the window.</description></item>
/// <item><description>Expired: not delivered in time.</description></item>
/// <item><description>Failed: the transport or the device refused it.</description></item>
/// </list>
/// Unconfirmed and Expired commands are also recorded as events.
///
/// The tracker also remembers which rule caused a recent command on a sensor.
/// </remarks>
public sealed class CommandTracker(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    DeviceCommandUpdateService updates,
    TimeProvider time,
    ILogger<CommandTracker> log) : BackgroundService
{
    /// <summary>How long the tracker waits for a confirmation. Replaceable in tests.</summary>
    public static TimeSpan ConfirmWindow { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>What the tracker still expects of a command in flight. Not persisted.</summary>
    private sealed class Tracked(int commandId, int tenantId, int sensorId,
                                 StateExpectation? expect, DateTime deadline)
    {
        public int CommandId { get; } = commandId;
        public int TenantId { get; } = tenantId;
        public int SensorId { get; } = sensorId;
        public StateExpectation? Expect { get; } = expect;
        public DateTime Deadline { get; set; } = deadline;
        public DeviceCommandStatus Status { get; set; }
        public bool Done { get; set; }
    }

    private readonly ConcurrentDictionary<Guid, Tracked> _tracked = new();
    private readonly ConcurrentDictionary<int, (int RuleId, DateTime At)> _ruleCause = new();

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>Registers a command that was just forwarded towards its device.</summary>
    public void Track(Guid correlationId, int commandId, int tenantId, int sensorId,
                      StateExpectation? expect, int? ruleId, DateTime deadline)
    {
        // A repeated correlation id replaces the earlier entry.
        _tracked[correlationId] = new(commandId, tenantId, sensorId, expect, deadline);
        if (ruleId is { } id)
        {
            // The rule stays the cause until one confirm window past the deadline. For example, a
            // deadline of 10:00:00 with the default 15 s window keeps the cause until 10:00:15.
            _ruleCause[sensorId] = (id, deadline + ConfirmWindow);
        }
    }

    /// <summary>The rule that triggered a command on this sensor recently, if any.</summary>
    public int? CausedByRule(int sensorId)
        => _ruleCause.TryGetValue(sensorId, out var hit) && hit.At > Now ? hit.RuleId : null;

    /// <summary>The transport finished with a command.</summary>
    public async Task OnTransportResultAsync(Guid correlationId, TransportResult result)
    {
        if (!_tracked.TryGetValue(correlationId, out var t))
        {
            // Unknown ids are ignored. This covers commands already finished and removed, or never
            // tracked.
            return;
        }
        switch (result.Outcome)
        {
            // The device took it.
            case TransportOutcome.Acknowledged:
                await AcknowledgeAsync(correlationId, t, sent: true);
                break;
            // The transport failed: keep its error.
            case TransportOutcome.Failed:
                await FinishAsync(correlationId, t, DeviceCommandStatus.Failed, result.Error);
                break;
            // Forwarded, and now the confirmation is what we are waiting for.
            default:
                lock (t)
                {
                    // The device's ack can arrive before the transport reports forwarding. Once
                    // Acknowledged (or finished), the later forwarding result must not pull the
                    // status back to Sent or restart its deadline.
                    if (t.Done || t.Status == DeviceCommandStatus.Acknowledged)
                    {
                        return;
                    }
                    t.Status = DeviceCommandStatus.Sent;
                    // The confirmation window starts when the command is forwarded, not when it
                    // was tracked.
                    t.Deadline = Now + ConfirmWindow;
                }
                // No ack will come and no state is expected, so being sent is the final verdict.
                if (!result.ExpectsAck && t.Expect is null)
                {
                    // Nothing said will ever confirm it: it is out, that is the verdict.
                    await FinishAsync(correlationId, t, DeviceCommandStatus.Sent, null);
                }
                else
                {
                    // Leaves the command open, waiting for an ack or a matching state.
                    await WriteAsync(t, DeviceCommandStatus.Sent, null, sent: true, completed: false);
                }
                break;
        }
    }

    /// <summary>
    /// The device confirmed (or refused) the instruction. That is what "Acknowledged"
    /// means: the device, not the gateway, took it. The state change that follows, when
    /// an expected outcome is known, is a later and separate verdict.
    /// </summary>
    public async Task<bool> OnAckAsync(Guid correlationId, int sensorId, bool ok, string? error)
    {
        // An ack that names a different sensor than the tracked command is rejected, and the
        // caller gets false.
        if (!_tracked.TryGetValue(correlationId, out var t) || t.SensorId != sensorId)
        {
            return false;
        }
        if (ok)
        {
            await AcknowledgeAsync(correlationId, t, sent: false);
        }
        else
        {
            // The device's error text is cut to 300 characters. With no text, a generic message is
            // stored.
            await FinishAsync(correlationId, t, DeviceCommandStatus.Failed,
                              Truncate(error) ?? "The device reported an error.");
        }
        return true;
    }

    /// <summary>
    /// The sensor's reported state. When an in-flight command's expected outcome holds,
    /// the command is confirmed.
    /// </summary>
    public async Task OnStateAsync(int sensorId, double? value)
    {
        // ConcurrentDictionary can be enumerated while FinishAsync removes entries, so removal
        // during this loop does not throw.
        foreach (var (correlationId, t) in _tracked)
        {
            if (t.SensorId != sensorId || t.Expect is null)
            {
                continue;
            }
            bool met;
            lock (t)
            {
                // This relies on the enum order: any status up to Acknowledged, including Sent, is
                // still waiting. So a matching state confirms the command even if no ack came
                // first. Finished statuses rank above Acknowledged and are skipped.
                met = !t.Done
                      && t.Status <= DeviceCommandStatus.Acknowledged
                      && t.Expect.IsMetBy(value);
            }
            if (met)
            {
                await FinishAsync(correlationId, t, DeviceCommandStatus.Confirmed, null);
            }
        }
    }

    public async Task FinishAsync(Guid correlationId, DeviceCommandStatus status, string? error)
    {
        if (_tracked.TryGetValue(correlationId, out var t))
        {
            await FinishAsync(correlationId, t, status, error);
        }
    }

    private async Task AcknowledgeAsync(Guid correlationId, Tracked t, bool sent)
    {
        if (t.Expect is null)
        {
            // With no expected state, the ack is the final verdict.
            await FinishAsync(correlationId, t, DeviceCommandStatus.Acknowledged, null, sent);
            return;
        }
        lock (t)
        {
            if (t.Done)
            {
                return;
            }
            t.Status = DeviceCommandStatus.Acknowledged;
            // The device took it, so the confirmation window restarts from the ack.
            t.Deadline = Now + ConfirmWindow;
        }
        await WriteAsync(t, DeviceCommandStatus.Acknowledged, null, sent, completed: false);
    }

    private async Task FinishAsync(Guid correlationId, Tracked t, DeviceCommandStatus status,
                                   string? error, bool sent = false)
    {
        lock (t)
        {
            if (t.Done)
            {
                return;
            }
            // Done is set under the lock, so only the first caller to finish a command writes its
            // verdict. A late ack, state report or sweep for the same command then returns here
            // without writing.
            t.Done = true;
            t.Status = status;
        }
        // The entry is removed before the database write, so OnStateAsync and SweepAsync stop
        // seeing it while the write is pending.
        _tracked.TryRemove(correlationId, out _);
        await WriteAsync(t, status, error, sent, completed: true);
        if (status is DeviceCommandStatus.Expired or DeviceCommandStatus.Unconfirmed)
        {
            await RecordFailureEventAsync(t, status, error);
        }
    }

    private async Task WriteAsync(Tracked t, DeviceCommandStatus status, string? error,
                                  bool sent, bool completed)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            var now = Now;
            await db.DeviceCommands
                    .Where(c => c.Id == t.CommandId)
                    .ExecuteUpdateAsync(s => s
                        // An interim status never overwrites a verdict or a later interim status: an
                        // ack whose write lands after the confirmation that finished the command
                        // leaves it confirmed, and a Sent write that lands after the ack leaves it
                        // acknowledged.
                        .SetProperty(c => c.Status, c => completed || c.CompletedAt == null && c.Status <= status ? status : c.Status)
                        .SetProperty(c => c.Error, c => error ?? c.Error)
                        .SetProperty(c => c.SentAt, c => sent && c.SentAt == null ? now : c.SentAt)
                        .SetProperty(c => c.CompletedAt, c => completed ? now : c.CompletedAt));
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
            log.LogError(ex, "Could not record status {Status} of device command {Id}",
                         status, t.CommandId);
        }
        // Clients are told to refresh even when the database write failed.
        await updates.NotifyAsync(t.TenantId, t.SensorId);
    }

    /// <summary>
    /// Records Expired / Unconfirmed outcomes in the event log, so the history tells the
    /// operator the command was sent but never acted on. Failed has no event: its error
    /// was already returned to the caller.
    /// </summary>
    private async Task RecordFailureEventAsync(Tracked t, DeviceCommandStatus status, string? error)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            var meta = await db.DeviceCommands.Where(c => c.Id == t.CommandId)
                               .Join(db.Sensors, c => c.SensorId, s => s.Id,
                                     (c, s) => new { c.Command, s.Name, s.SiteId, s.Token })
                               .FirstOrDefaultAsync();
            // If the command or its sensor row is gone, no event is written.
            if (meta is null)
            {
                return;
            }
            db.NormalizedEvents.Add(new NormalizedEvent
            {
                Timestamp = Now,
                Domain = "Automation",
                Category = "Output",
                EventType = "CommandFailed",
                Nature = EventNature.Alarm,
                Severity = EventSeverity.Medium,
                Protocol = "Cyrerix",
                DeviceId = meta.Token.ToString(),
                SourceName = meta.Name,
                RawPayload = OutputCommands.Label(meta.Command) + ": "
                    + (status == DeviceCommandStatus.Expired ? "not delivered in time" : error ?? "failed"),
                TenantId = t.TenantId,
                SensorId = t.SensorId,
                SiteId = meta.SiteId
            });
            // Only DbUpdateException is caught here, so other errors reach the caller.
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex)
        {
            // Best effort: a journal entry is a nicety, not the reason the command
            // failed.
            log.LogWarning(ex, "Could not record the failure event of device command {Id}", t.CommandId);
        }
    }

    /// <summary>Finishes every uncompleted command whose deadline has passed.</summary>
    internal async Task SweepAsync()
    {
        // One timestamp is used for the whole sweep, so every entry is judged against the same
        // instant.
        var now = Now;
        foreach (var (correlationId, t) in _tracked)
        {
            DeviceCommandStatus? terminal = null;
            lock (t)
            {
                if (t.Done || t.Deadline > now)
                {
                    continue;
                }
                // Past the deadline, a forwarded command with no ack or confirmation becomes
                // Unconfirmed. An acknowledged one keeps Acknowledged as its final verdict,
                // because the device took it and only the state change was missing, so no failure
                // event is raised. Anything never forwarded becomes Expired.
                terminal = t.Status switch
                {
                    DeviceCommandStatus.Sent => DeviceCommandStatus.Unconfirmed,
                    DeviceCommandStatus.Acknowledged => DeviceCommandStatus.Acknowledged,
                    _ => DeviceCommandStatus.Expired
                };
            }
            // Only Expired gets a message; the other verdicts keep whatever error is already
            // stored.
            await FinishAsync(correlationId, t, terminal.Value,
                              terminal.Value == DeviceCommandStatus.Expired ? "Not delivered in time." : null);
        }
        // Rule causes whose time has passed are dropped here. CausedByRule already ignores them,
        // so this only frees memory.
        foreach (var (sensorId, cause) in _ruleCause)
        {
            if (cause.At <= now)
            {
                _ruleCause.TryRemove(sensorId, out _);
            }
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Ticks come from the injected TimeProvider, so tests can advance time without waiting.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1), time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    // A failed sweep is logged and the loop keeps ticking, so one bad pass does
                    // not stop the tracker.
                    await SweepAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "Command tracker sweep failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Strings longer than 300 characters keep their first 300. For example, a 450-character error
    /// is stored as its first 300 characters.
    /// </summary>
    private static string? Truncate(string? s)
        => s is null ? null : s.Length <= 300 ? s : s[..300];
}
