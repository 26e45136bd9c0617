/*
 * Coordinator host: Server (0) or Edge (1).
 */
namespace Cyrerix.Models;

public enum CoordinatorHost
{
    Server = 0,
    Edge = 1,
}
