/*
 * Clip states a shared component can show, from Recording through Missing.
 */
namespace Cyrerix.Components.Shared;

public enum ClipView
{
    Recording = 0,
    Ready = 1,
    Failed = 2,
    Unavailable = 3,
    Missing = 4,
}
