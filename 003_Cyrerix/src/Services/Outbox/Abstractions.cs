/*
 * Defines delivery result kinds and the contract that performs one pending outbound delivery.
 */
using Cyrerix.Models;

namespace Cyrerix.Services.Outbox;

public enum DeliveryResult { Sent, Retry, Failed }

/// <summary>Performs one pending delivery.</summary>
public interface IOutboundDeliverer
{
	Task<DeliveryOutcome> DeliverAsync(OutboundDelivery delivery, CancellationToken ct);
}
