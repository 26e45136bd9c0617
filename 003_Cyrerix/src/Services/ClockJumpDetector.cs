namespace Cyrerix.Services;

/// <summary>
/// Notices steps of the system (wall) clock by comparing how far it moved between two
/// observations with how far the monotonic clock moved. Backward steps count from a few seconds;
/// forward steps only when large, since a suspended machine also moves the wall clock ahead of the
/// monotonic one.
/// </summary>
public sealed class ClockJumpDetector
{
    /// <summary>A backward step smaller than this is jitter, not a jump.</summary>
    public static readonly TimeSpan BackwardTolerance = TimeSpan.FromSeconds(2);

    /// <summary>A forward step must exceed this to count.</summary>
    public static readonly TimeSpan ForwardTolerance = TimeSpan.FromMinutes(5);

    /// <summary>How long a seen jump stays in <see cref="Recent"/>.</summary>
    public static readonly TimeSpan RecentFor = TimeSpan.FromHours(1);

    /// <summary>One step of the wall clock: negative <see cref="By"/> is backward.</summary>
    public sealed record Jump(TimeSpan By, DateTime SeenAtUtc);

    private readonly TimeProvider _clock;
    private long _lastTimestamp;
    private DateTime _lastUtc;
    private volatile Jump? _last;

    public ClockJumpDetector(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _lastTimestamp = _clock.GetTimestamp();
        _lastUtc = _clock.GetUtcNow().UtcDateTime;
    }

    /// <summary>The last jump, while it is less than <see cref="RecentFor"/> old; else null.</summary>
    public Jump? Recent =>
        _last is { } jump && _clock.GetUtcNow().UtcDateTime - jump.SeenAtUtc < RecentFor ? jump : null;

    /// <summary>
    /// Samples both clocks and returns the step seen since the previous sample, or null when the
    /// wall clock kept pace with the monotonic one. Called from one loop only.
    /// </summary>
    public Jump? Observe()
    {
        var timestamp = _clock.GetTimestamp();
        var utc = _clock.GetUtcNow().UtcDateTime;
        var drift = (utc - _lastUtc) - _clock.GetElapsedTime(_lastTimestamp, timestamp);
        _lastTimestamp = timestamp;
        _lastUtc = utc;

        if (drift > -BackwardTolerance && drift <= ForwardTolerance)
            return null;
        var jump = new Jump(drift, utc);
        _last = jump;
        return jump;
    }

    /// <summary>One line for logs and health reports.</summary>
    public static string Describe(Jump jump) =>
        $"system clock stepped {(jump.By < TimeSpan.Zero ? "back" : "forward")} by "
        + $"{jump.By.Duration():g} at {jump.SeenAtUtc:u}";
}
