using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;

namespace Cyrerix.Services.Devices;

/// <summary>
/// Sends commands to switches, plugs, RGB bulbs, shutters and
/// thermostats over the device's own protocol.
///
/// A command is accepted first -- validated, a row saved and the
/// command queued -- and delivered afterwards by the background task,
/// so a slow device does not hold up the caller.
/// </summary>
public sealed class DeviceControlService(
    SensorCache sensors,
    IDbContextFactory<ApplicationDbContext> dbFactory,
    IEnumerable<IDeviceTransport> transports,
    CommandTracker tracker,
    OutputStateStore states,
    DeviceCommandUpdateService updates,
    TimeProvider time,
    ILogger<DeviceControlService> log) : BackgroundService
{
    /// <summary>
    /// How long a queued command stays deliverable after it was accepted.
    /// </summary>
    public static TimeSpan CommandTtl { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a transport may take to deliver a command before the
    /// delivery is abandoned, so a hung device releases its output.
    /// </summary>
    private static readonly TimeSpan TransportTimeout = TimeSpan.FromSeconds(20);

    // How many commands, across all tenants, are delivered at once, so
    // one slow device cannot starve the rest of the fleet.
    private const int MaxConcurrentDispatch = 8;

    private readonly Dictionary<DeviceProtocol, IDeviceTransport> _transports =
        transports.ToDictionary(t => t.Protocol);

    private readonly Channel<OutboundCommand> _queue =
        Channel.CreateBounded<OutboundCommand>(new BoundedChannelOptions(2000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
        });

    // One output is delivered one command at a time: two racing writes
    // to the channel slot would leave the hardware and the record
    // disagreeing about which value won.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim>
        _sensorLocks = new();

    private readonly SemaphoreSlim _concurrency = new(MaxConcurrentDispatch, MaxConcurrentDispatch);

    private readonly RateGate _perSensor = new(maxPerWindow: 6, window: TimeSpan.FromSeconds(5));
    private readonly RateGate _perTenant = new(maxPerWindow: 120, window: TimeSpan.FromMinutes(1));
    private readonly RateGate _perRuleTarget = new(maxPerWindow: 1, window: TimeSpan.FromSeconds(10));

    /// <summary>
    /// Server time, UTC.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Queue a command and return before it has been delivered: what an
    /// operator pressing a button and a rule firing both get.
    ///
    /// The answer says only that the command was accepted -- validated,
    /// a row saved and the command queued. Whether the device took it
    /// is the row's status, written once the delivery has an outcome.
    ///
    /// <paramref name="revertAfterSeconds"/> schedules a later command
    /// restoring the output to its current value.
    /// </summary>
    public async Task<CommandOutcome> SendAsync(
        int sensorId, string command, CommandArgs args, CommandActor actor, int? revertAfterSeconds = null)
    {
        SensorCache.Entry entry;
        // An unknown sensor and a sensor of another tenant get the same answer, so a caller cannot
        // tell whether another tenant's id exists.
        if (sensors.GetById(sensorId) is not { } found || found.TenantId != actor.TenantId)
        {
            log.LogWarning(
                "Refused command {Command} for sensor {SensorId} from tenant {TenantId}: not an output of the tenant",
                command, sensorId, actor.TenantId);
            return CommandOutcome.Refused("Output not found.");
        }
        entry = found;

        // A sensor without a resolved output is not commandable, for example an input.
        if (entry.ResolvedOutput is not { } resolved)
            return CommandOutcome.Refused(entry.Name + " cannot be operated.");

        var validation = resolved.Validate(command, args);
        if (!validation.Ok)
            return CommandOutcome.Refused(validation.Error!);
        var checkedArgs = validation.Args!;

        // Doors, gates and cabinets: a member's role caps what commands
        // they may give. Rules are checked at save time and not here.
        if (actor.Source == DeviceCommandSource.User)
        {
            // A member with no role row, or a call with an empty user id, is refused before any
            // rate gate is charged.
            var role = await RoleAsync(actor.TenantId, actor.UserId);
            if (role is null)
                return await RejectAsync(entry, command, checkedArgs, actor,
                    "You are not a member of this organisation.");
            if (resolved.Sensitive && !TenantRoles.CanEditConfiguration(role))
            {
                log.LogWarning(
                    "Denied {Command} on sensitive output {SensorId} for user {UserId} (role {Role})",
                    command, sensorId, actor.UserId, role);
                return await RejectAsync(entry, command, checkedArgs, actor,
                    "Only Owners and Admins may operate " + entry.Name + ".");
            }
        }

        var now = Now;

        // A rule may command the same output at most once every ten
        // seconds, so a rule that keeps re-firing cannot loop on it.
        if (actor.Source == DeviceCommandSource.Rule
            && !_perRuleTarget.TryAcquire($"{actor.RuleId}:{sensorId}", now))
        {
            log.LogDebug(
                "Rule {RuleId}: command {Command} on sensor {SensorId} skipped by the loop guard",
                actor.RuleId, command, sensorId);
            // Loop-guard skips are refused without a Rejected row, unlike the rate limits below,
            // so a rule that re-fires does not fill the history.
            return CommandOutcome.Refused("Skipped: this rule commanded the output less than 10 seconds ago.");
        }
        // The per-sensor gate is charged before the per-tenant gate, so a command refused by the
        // tenant gate has still used one of the sensor's six slots in five seconds.
        if (!_perSensor.TryAcquire(sensorId.ToString(CultureInfo.InvariantCulture), now))
            return await RejectAsync(entry, command, checkedArgs, actor,
                $"Too many commands for {entry.Name}; wait a moment.");
        if (!_perTenant.TryAcquire(actor.TenantId.ToString(CultureInfo.InvariantCulture), now))
            return await RejectAsync(entry, command, checkedArgs, actor,
                "Too many device commands in this organisation; wait a moment.");

        // The value before this command is captured so a later revert can restore it.
        var previousValue = (await states.GetAsync(sensorId)).Value;

        await using var db = await dbFactory.CreateDbContextAsync();
        var deviceKey = await db.Sensors
            .Where(s => s.Id == sensorId)
            .Select(s => new { s.DeviceId, s.Feature })
            .FirstOrDefaultAsync();

        Device? device = null;
        // The device is looked up with the actor's tenant in the filter, so a device of another
        // tenant leaves device null and the command falls back to MQTT with no address.
        if (deviceKey?.DeviceId is { } deviceId)
        {
            device = await db.Devices.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == deviceId && d.TenantId == actor.TenantId);
        }

        var row = new DeviceCommand
        {
            TenantId = actor.TenantId,
            SensorId = sensorId,
            DeviceId = device?.Id,
            Command = command,
            ArgsJson = checkedArgs.ToJson(),
            Source = actor.Source,
            UserId = actor.UserId,
            UserName = actor.UserName,
            RuleId = actor.RuleId,
            RuleName = actor.RuleName,
            RevertOfId = actor.RevertOfId,
            RequestedAt = now,
            PreviousValue = previousValue,
        };

        // A revert is scheduled only for a positive delay and only when the output can give an
        // inverse command for the previous value; zero, negative or null means no revert.
        if (revertAfterSeconds is > 0
            && resolved.Inverse(command, checkedArgs, previousValue) is (var revertCommand, var revertArgs))
        {
            row.RevertAt = now.AddSeconds(revertAfterSeconds.Value);
            row.RevertCommand = revertCommand;
            row.RevertArgsJson = revertArgs.ToJson();
        }

        // A revert command must not cancel the schedule of the commands it belongs to; any other
        // command clears every pending revert on this output.
        if (actor.Source != DeviceCommandSource.Revert)
        {
            // One revert per command: an operator sending another
            // command in the meantime replaces it, so the earlier one's
            // schedule no longer applies.
            await db.DeviceCommands
                .Where(c => c.SensorId == sensorId && c.RevertAt != null)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.RevertAt, (DateTime?)null));
        }

        db.DeviceCommands.Add(row);

        db.NormalizedEvents.Add(new NormalizedEvent
        {
            Timestamp = now,
            Domain = "Automation",
            Category = "Output",
            EventType = "CommandIssued",
            Nature = EventNature.Command,
            Severity = EventSeverity.Info,
            Protocol = "Cyrerix",
            DeviceId = entry.Token.ToString(),
            SourceName = entry.Name,
            RawPayload = Describe(command, checkedArgs) + " by " + actor.Describe(),
            TenantId = actor.TenantId,
            SensorId = sensorId,
            SiteId = entry.SiteId,
        });

        // The command row and its event are saved together; the row's id and correlation id are
        // read after this.
        await db.SaveChangesAsync();

        log.LogInformation("Device command {CommandId}: {Command} on sensor {SensorId} by {Actor}",
            row.Id, command, sensorId, actor.Describe());

        var outbound = new OutboundCommand(
            row.CorrelationId, row.Id, entry, resolved, command, checkedArgs,
            now + CommandTtl,
            device?.Address,
            deviceKey?.Feature,
            device?.CoordinatorId,
            // An HTTP output always goes over HTTP; others over their
            // device's protocol, MQTT when there is no device
            resolved.Http is not null
                ? DeviceProtocol.Http
                : device?.Protocol ?? DeviceProtocol.Mqtt);

        // Tracking starts before the command is queued so a fast transport result finds its
        // correlation id. It is kept until the TTL plus the confirm window, e.g. 30 s +
        // ConfirmWindow after acceptance.
        tracker.Track(row.CorrelationId, row.Id, actor.TenantId, sensorId, resolved.Expect(command, checkedArgs),
            actor.Source == DeviceCommandSource.Rule
                ? actor.RuleId
                : null,
            now + CommandTtl + CommandTracker.ConfirmWindow);

        // TryWrite never waits: with 2000 commands queued it fails at once, and the already saved
        // row is finished as Failed through the tracker so it does not stay pending.
        if (!_queue.Writer.TryWrite(outbound))
        {
            await tracker.FinishAsync(row.CorrelationId, DeviceCommandStatus.Failed, "The command queue is full.");
            return CommandOutcome.Refused("The command queue is full; try again.", row.Id);
        }

        await updates.NotifyAsync(actor.TenantId, sensorId);

        return new CommandOutcome(true, row.Id, row.CorrelationId, null);
    }

    /// <summary>The user's role in the tenant, or null if not a member.</summary>
    private async Task<TenantRole?> RoleAsync(int tenantId, string userId)
    {
        if (string.IsNullOrEmpty(userId))
            return null;
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.TenantUsers
            .Where(tu => tu.TenantId == tenantId && tu.UserId == userId)
            .Select(tu => (TenantRole?)tu.Role)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// A refused command is still recorded as a Rejected row so it shows in the history; if that
    /// save fails the refusal is returned without a row id instead of throwing.
    /// </summary>
    private async Task<CommandOutcome> RejectAsync(
        SensorCache.Entry entry, string command, CommandArgs args, CommandActor actor, string error)
    {
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync();
            var row = new DeviceCommand
            {
                TenantId = actor.TenantId,
                SensorId = entry.Id,
                Command = command,
                ArgsJson = args.ToJson(),
                Source = actor.Source,
                UserId = actor.UserId,
                UserName = actor.UserName,
                RuleId = actor.RuleId,
                RuleName = actor.RuleName,
                RequestedAt = Now,
                CompletedAt = Now,
                Status = DeviceCommandStatus.Rejected,
                Error = error,
            };
            db.DeviceCommands.Add(row);
            await db.SaveChangesAsync();
            await updates.NotifyAsync(actor.TenantId, entry.Id);
            return CommandOutcome.Refused(error, row.Id);
        }
        catch (DbUpdateException exception)
        {
            log.LogError(exception, "Could not record the refused command {Command} on sensor {SensorId}",
                command, entry.Id);
            return CommandOutcome.Refused(error);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var cmd in _queue.Reader.ReadAllAsync(ct))
            {
                // Each delivery runs on its own task so one slow device does not block the reader;
                // DispatchAsync takes one of MaxConcurrentDispatch slots only once it holds its
                // output's lock, so commands waiting behind one output do not use up slots.
                _ = Task.Run(() => DispatchAsync(cmd, ct), CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Hand a command to its transport and await the outcome within
    /// <see cref="TransportTimeout"/>; a command past its deadline is
    /// expired instead of delivered.
    /// </summary>
    internal async Task DispatchAsync(OutboundCommand cmd, CancellationToken ct)
    {
        // Locks are created per output id on first use and kept; commands to different outputs run
        // in parallel, commands to one output in order.
        var gate = _sensorLocks.GetOrAdd(cmd.Sensor.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        var slot = false;
        try
        {
            await _concurrency.WaitAsync(ct);
            slot = true;
            // Checked after taking the output's lock, so time spent waiting behind earlier
            // commands on the same output counts toward the TTL.
            if (Now > cmd.ExpiresAt)
            {
                await tracker.FinishAsync(
                    cmd.CorrelationId, DeviceCommandStatus.Expired, "Not delivered in time.");
                return;
            }

            var protocol = cmd.Protocol;
            TransportResult result;
            // A protocol with no registered transport fails the command rather than throwing.
            if (!_transports.TryGetValue(protocol, out var transport))
            {
                result = TransportResult.Failed(
                    $"{protocol} devices cannot be reached from this server.");
            }
            else
            {
                // The transport timeout is linked to the service token: shutdown cancels the
                // delivery too, but only the timeout is turned into a Failed result.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TransportTimeout);
                try
                {
                    result = await transport.SendAsync(cmd, timeout.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    result = TransportResult.Failed("The device did not answer in time.");
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    log.LogError(exception, "Transport {Protocol} failed for device command {CommandId}",
                        protocol, cmd.CommandId);
                    result = TransportResult.Failed("Delivery failed: " + exception.Message);
                }
            }

            // Every delivery that reaches here, failed or not, reports to the tracker, which
            // settles the row's status.
            await tracker.OnTransportResultAsync(cmd.CorrelationId, result);
            if (result.Outcome == TransportOutcome.Failed)
                log.LogWarning("Device command {CommandId} ({Command} on sensor {SensorId}) failed: {Error}",
                    cmd.CommandId, cmd.Command, cmd.Sensor.Id, result.Error);
        }
        finally
        {
            if (slot)
                _concurrency.Release();
            gate.Release();
        }
    }

    /// <summary>
    /// The latest commands sent to an output, newest first, with their
    /// times marked as UTC.
    /// </summary>
    public async Task<List<DeviceCommand>> HistoryAsync(int sensorId, int tenantId, int count = 20)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rows = await db.DeviceCommands.AsNoTracking()
            .Where(c => c.SensorId == sensorId && c.TenantId == tenantId)
            .OrderByDescending(c => c.Id)
            .Take(count)
            .ToListAsync();
        // Times are read back without a kind; marking them UTC keeps serialisation and local
        // conversion from treating them as local time.
        foreach (var row in rows)
        {
            row.RequestedAt = DateTime.SpecifyKind(row.RequestedAt, DateTimeKind.Utc);
            if (row.CompletedAt is { } completed)
                row.CompletedAt = DateTime.SpecifyKind(completed, DateTimeKind.Utc);
            if (row.RevertAt is { } revert)
                row.RevertAt = DateTime.SpecifyKind(revert, DateTimeKind.Utc);
        }
        return rows;
    }

    /// <summary>
    /// Why a command failed, expired or was refused, for the tenant
    /// page; null for any other status.
    /// </summary>
    public static string? FailureMessage(DeviceCommand c) => c.Status switch
    {
        DeviceCommandStatus.Failed => c.Error is { Length: > 0 } error ? error : "The command failed.",
        DeviceCommandStatus.Expired => c.Error is { Length: > 0 } error ? error : "The device did not take the command in time.",
        DeviceCommandStatus.Rejected => c.Error is { Length: > 0 } error ? error : "The command was refused.",
        _ => null,
    };

    /// <summary>The arguments behind a persisted command.</summary>
    public static CommandArgs ArgsOf(DeviceCommand row) => CommandArgs.FromJson(row.ArgsJson);

    internal static string ToJson(object o) => JsonSerializer.Serialize(o, RuleJson.Options);

    public static string Describe(string command, CommandArgs a) => command switch
    {
        "set_level" => "Set level " + Num(a.Level) + " %",
        "set_color_temp" => $"Set colour temperature {a.Kelvin} K",
        "set_color" => "Set colour " + a.Color,
        "set_position" => "Set position " + Num(a.Position) + " %",
        "set_setpoint" => "Set setpoint " + Num(a.Setpoint) + " °C",
        "set_mode" => "Set mode " + a.Mode,
        "set_speed" => "Set speed " + a.Speed,
        "set_value" => "Set value " + Num(a.Value),
        "select" => "Select " + a.Option,
        "pulse" => a.DurationMs is { } ms ? $"Pulse {ms} ms" : "Pulse",
        "warn" => a.Mode is not null || a.DurationSeconds is not null
            ? $"Sound siren ({a.Mode ?? OutputCatalog.WarningModes[0]}, {a.DurationSeconds ?? 30} s)"
            : "Sound siren",
        _ => OutputCommands.Label(command),
    };

    /// <summary>
    /// Up to two decimals in invariant culture, e.g. 21.456 gives "21.46" and 50 gives "50"; a
    /// missing value prints "?".
    /// </summary>
    private static string Num(double? v) => v?.ToString("0.##", CultureInfo.InvariantCulture) ?? "?";
}
