namespace Cyrerix.Models;

/// <summary>
/// A persisted outbound notification attempt: the durable outbox for outgoing notifications, so a pending delivery
/// survives a restart and can be retried.
/// </summary>
public class OutboundDelivery
{
    /// <summary>
    /// long key, since the outbox grows with every notification sent.
    /// </summary>
    public long Id { get; set; }
    public int TenantId { get; set; }
    public OutboundDeliveryKind Kind { get; set; }
    /// <summary>
    /// State plus NextAttemptAt decide whether the delivery is picked up again.
    /// </summary>
    public OutboundDeliveryState State { get; set; }

    /// <summary>
    /// What to deliver to, in a kind-specific shape the delivery service parses.
    /// </summary>
    public string Target { get; set; } = null!;

    /// <summary>The rendered notification content, JSON-encoded.</summary>
    public string PayloadJson { get; set; } = "";

    /// <summary>The rule this came from, if any.</summary>
    public int? RuleId { get; set; }

    /// <summary>The incident the rule fired for, null when the delivery isn't tied to one.</summary>
    public int? IncidentId { get; set; }
    /// <summary>
    /// Attempts counts tries made so far, starting at 0.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public int Attempts { get; set; }

    /// <summary>Earliest UTC time the next attempt may run.</summary>
    public DateTime NextAttemptAt { get; set; }
    /// <summary>
    /// Null until the first attempt runs.
    /// </summary>
    public DateTime? LastAttemptAt { get; set; }

    /// <summary>The last failure's message.</summary>
    public string? LastError { get; set; }
    /// <summary>
    /// Null while the delivery is still pending or retrying.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
