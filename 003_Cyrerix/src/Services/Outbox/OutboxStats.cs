namespace Cyrerix.Services.Outbox;

/// <summary>The queue's state on the Stats page and in the health check.</summary>
/// <param name="Pending">Waiting to be tried, including one that failed and is in backoff.</param>
/// <param name="OldestPendingCreatedAt">When the oldest pending row was created - the receiving channel is falling behind.</param>
/// <param name="FailedLastHour">Given up on during the last hour.</param>
/// <param name="SentLastHour">Sent during the last hour.</param>
public sealed record OutboxStats(
    int Pending,
    DateTime? OldestPendingCreatedAt,
    int FailedLastHour,
    int SentLastHour);
