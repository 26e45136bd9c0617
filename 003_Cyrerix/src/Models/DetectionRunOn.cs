/*
 * Where detection runs: Auto (0), Server (1) or Edge (2).
 */
namespace Cyrerix.Models;

public enum DetectionRunOn
{
    Auto = 0,
    Server = 1,
    Edge = 2,
}
