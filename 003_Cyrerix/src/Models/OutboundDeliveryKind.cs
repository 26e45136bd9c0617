/*
 * Outbound delivery channels: Email (0) or Webhook (1).
 */
namespace Cyrerix.Models;

public enum OutboundDeliveryKind
{
    Email = 0,
    Webhook = 1,
}
