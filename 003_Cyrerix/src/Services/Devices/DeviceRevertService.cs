using Microsoft.EntityFrameworkCore;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

// Hands each `DeviceCommand`'s stored undo command back to `DeviceControlService` once its `RevertAt`
// deadline has been reached, and only while that deadline is still set on the row.
public sealed class DeviceRevertService(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    DeviceControlService control,
    TimeProvider time,
    Microsoft.Extensions.Logging.ILogger<DeviceRevertService> log) : BackgroundService
{
    /// <summary>
    /// Read when `ExecuteAsync` builds its timer, so a change after the service has started has no
    /// effect on the running loop.
    /// </summary>
    public static TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval, time);
        try
        {
            // Ticks missed while a pass runs are coalesced, so passes never overlap within one
            // instance.
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    await RunDueAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed pass is only logged, so one bad batch does not stop the loop; rows
                    // already cleared in that pass are not retried.
                    log.LogError(ex, "Device revert pass failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Host is shutting down.
        }
    }

    // One pass over at most 50 rows whose `RevertAt` deadline has passed and that carry a revert command,
    // oldest deadline first. `RevertAt` is cleared before the command is handed over, so a revert is
    // attempted at most once, whether or not it is accepted. Returns the number of accepted reverts.
    public async Task<int> RunDueAsync(CancellationToken ct = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        await using var db = await dbFactory.CreateDbContextAsync(ct);

        // The snapshot is read untracked; each row is claimed again below because the list can be
        // stale by the time it is used.
        var due = await db.DeviceCommands.AsNoTracking()
            .Where(c => c.RevertAt != null && c.RevertAt <= now && c.RevertCommand != null)
            .OrderBy(c => c.RevertAt)
            .Take(50)
            .Select(c => new { c.Id, c.TenantId, c.SensorId, Command = c.RevertCommand!, c.RevertArgsJson })
            .ToListAsync(ct);

        var fired = 0;
        foreach (var c in due)
        {
            // Compare and swap on `RevertAt` itself: the revert only fires while it is still pending on
            // this row, so a row cleared in the meantime, or by a concurrent pass, is skipped.
            var cleared = await db.DeviceCommands
                .Where(x => x.Id == c.Id && x.RevertAt != null)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.RevertAt, (DateTime?)null), ct);
            // Zero rows means another pass or another writer already cleared the deadline;
            // skipping here is what keeps a revert from firing twice.
            if (cleared == 0) continue;

            var outcome = await control.SendAsync(c.SensorId, c.Command, CommandArgs.FromJson(c.RevertArgsJson),
                CommandActor.Revert(c.TenantId, c.Id));
            if (outcome.Accepted)
                fired++;
            else
                log.LogWarning("Revert of device command {Id} on sensor {SensorId} was refused: {Error}",
                    c.Id, c.SensorId, outcome.Error);
        }
        // Refused reverts are logged but not counted.
        return fired;
    }
}
