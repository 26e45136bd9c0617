using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// Decides, pass by pass, whether the health status is worth a mail. A new status has to hold for
/// the debounce before it is announced, so a check that flaps for a moment mails nobody; while the
/// announced status is not healthy, it is repeated once per reminder interval.
/// The starting point is Healthy, so a server that starts degraded is announced as a change.
/// </summary>
public sealed class HealthAlertPolicy
{
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _reminder;

    private HealthStatus _announced = HealthStatus.Healthy;
    private TimeSpan _announcedAt;
    private HealthStatus? _pending;
    private TimeSpan _pendingSince;

    public HealthAlertPolicy(TimeSpan debounce, TimeSpan reminder)
    {
        _debounce = debounce;
        _reminder = reminder;
    }

    /// <summary>
    /// Takes the status of one pass at <paramref name="elapsed"/> (time since the watcher began);
    /// returns the alert to send, or null when this pass sends nothing.
    /// </summary>
    public HealthAlert? Observe(HealthStatus status, TimeSpan elapsed)
    {
        if (status == _announced)
        {
            // Back to what was announced before the debounce ran out: the blip is forgotten.
            _pending = null;
            if (status == HealthStatus.Healthy || elapsed - _announcedAt < _reminder)
                return null;
            _announcedAt = elapsed;
            return new HealthAlert(HealthAlertKind.Reminder, status, status);
        }

        // A different status starts (or restarts) its own debounce.
        if (_pending != status)
        {
            _pending = status;
            _pendingSince = elapsed;
        }
        if (elapsed - _pendingSince < _debounce)
            return null;

        var previous = _announced;
        _announced = status;
        _announcedAt = elapsed;
        _pending = null;
        return new HealthAlert(status == HealthStatus.Healthy ? HealthAlertKind.Recovered : HealthAlertKind.Changed,
            previous, status);
    }
}
