/*
 * Clip origin: Local (0) or Edge (1).
 */
namespace Cyrerix.Models;

public enum ClipSource
{
    Local = 0,
    Edge = 1,
}
