/*
 * Coordinator types: Zigbee (0) or HTTP relay (1).
 */
namespace Cyrerix.Models;

public enum CoordinatorKind
{
    Zigbee = 0,
    HttpRelay = 1,
}
