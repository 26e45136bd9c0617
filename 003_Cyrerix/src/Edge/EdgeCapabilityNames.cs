/*
 * Holds the capability name string for clips as one shared constant.
 */
namespace Cyrerix.Edge;

public static class EdgeCapabilityNames
{
    public const string Clips = "clips";
}
