/*
 * Eight device command states, from Pending (0) to Rejected (7).
 */
namespace Cyrerix.Models;

public enum DeviceCommandStatus
{
    Pending = 0,
    Sent = 1,
    Acknowledged = 2,
    Confirmed = 3,
    Unconfirmed = 4,
    Failed = 5,
    Expired = 6,
    Rejected = 7,
}
