/*
 * Edge clip readiness: NotConnected, NoCapability or Ready.
 */
namespace Cyrerix.Services.Clips;

public enum EdgeClipReadiness
{
    NotConnected = 0,
    NoCapability = 1,
    Ready = 2,
}
