/*
 * Cover actions: open, close, stop, or move to a lift percentage.
 */
namespace EmberZNet;

public enum CoverCommand
{
    Open,
    Close,
    Stop,
    GoToLiftPercentage,
}
