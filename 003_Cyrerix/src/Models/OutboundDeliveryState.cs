/*
 * Outbound delivery states: Pending (0), Sent (1) and Failed (2).
 */
namespace Cyrerix.Models;

public enum OutboundDeliveryState
{
    Pending = 0,
    Sent = 1,
    Failed = 2,
}
