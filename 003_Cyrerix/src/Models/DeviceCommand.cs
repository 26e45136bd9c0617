namespace Cyrerix.Models;

/// <summary>
/// A command that's been dispatched to (or is awaiting dispatch to) a device,
/// and the outcome once the reply arrives. Each command is one row.
/// </summary>
public class DeviceCommand
{
    public int Id { get; set; }

    public int TenantId { get; set; }

    /// <summary>
    /// Always set; DeviceId is optional because a command is addressed through its sensor.
    /// </summary>
    public int SensorId { get; set; }

    public int? DeviceId { get; set; }

    public string? ArgsJson { get; set; }

    public DeviceCommandSource Source { get; set; }

    /// <summary>Who did it. Empty for a command a rule ran.</summary>
    public string? UserId { get; set; }

    /// <summary>An <b>unvalidated</b> name from the application cookie — fit for display and logs,
    /// not for a query.</summary>
    public string? UserName { get; set; }

    /// <summary>The rule that ran the command, if any.</summary>
    public int? RuleId { get; set; }

    public string? RuleName { get; set; }

    /// <summary>
    /// Fresh per command, for matching the reply to its row.
    /// </summary>
    public Guid CorrelationId { get; set; } = Guid.NewGuid();

    public string Command { get; set; } = "";

    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null until dispatched; CompletedAt stays null until the outcome arrives.
    /// </summary>
    public DateTime? SentAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public DeviceCommandStatus Status { get; set; }

    public string? Error { get; set; }

    // ── Revert-after-timeout: the device's value before the command, when it is
    // to be set back, and the command that sets it back at RevertAt.
    public double? PreviousValue { get; set; }

    /// <summary>
    /// When set, the value is to be restored at this UTC time using RevertCommand and
    /// RevertArgsJson.
    /// </summary>
    public DateTime? RevertAt { get; set; }

    public string? RevertCommand { get; set; }

    public string? RevertArgsJson { get; set; }

    /// <summary>The command a revert command answers.</summary>
    public int? RevertOfId { get; set; }
}
