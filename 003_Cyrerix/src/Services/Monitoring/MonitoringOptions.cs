using Microsoft.Extensions.Configuration;

namespace Cyrerix.Services.Monitoring;

/// <summary>
/// What the watcher does to get the bad news out. One mechanism per *direction*:
/// - The heartbeat is the only way to learn that the whole process is gone, therefore it is the
///   outside world (a ping service) that notices.
/// - A mail can only come from the still-running process, for everything *inside* it.
/// </summary>
public sealed class MonitoringOptions
{
    public const string Section = "Monitoring";

    /// <summary>
    /// Where a heartbeat is pinged, e.g. a healthchecks.io check URL. Absent: the heartbeat ping
    /// is switched off. Outbound only; nothing is pushed into this service.
    /// </summary>
    public string? HeartbeatUrl { get; set; }

    public int HeartbeatIntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Clamped to 10 to 3600 seconds; for example 5 becomes 10, and 0 or a negative value also
    /// becomes 10.
    /// </summary>
    public TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(Math.Clamp(HeartbeatIntervalSeconds, 10, 3600));

    /// <summary>
    /// Mail platform administrators when health degrades. Needs outgoing mail to be configured;
    /// without it, nothing is sent and nothing is queued.
    /// </summary>
    public bool AlertAdmins { get; set; } = true;

    /// <summary>Degradation must persist this long before mail goes out; 0 mails every change.</summary>
    public int AlertDebounceSeconds { get; set; } = 120;

    /// <summary>
    /// Clamped to 0 to 3600 seconds; a negative value acts as 0, so every change is mailed.
    /// </summary>
    public TimeSpan AlertDebounce => TimeSpan.FromSeconds(Math.Clamp(AlertDebounceSeconds, 0, 3600));

    /// <summary>While degraded, repeat the state at most this often.</summary>
    public int AlertReminderHours { get; set; } = 6;

    /// <summary>
    /// Clamped to 1 to 168 hours, so reminders come at least once a week and at most once an hour.
    /// </summary>
    public TimeSpan AlertReminder => TimeSpan.FromHours(Math.Clamp(AlertReminderHours, 1, 168));

    /// <summary>
    /// Warn about the volume of the database and resources below this watermark; 0 switches the
    /// check off.
    /// </summary>
    public long MinFreeDiskMegabytes { get; set; } = 1024;

    /// <summary>
    /// A missing section gives the defaults rather than null.
    /// </summary>
    public static MonitoringOptions From(IConfiguration config) =>
        config.GetSection(Section).Get<MonitoringOptions>() ?? new MonitoringOptions();
}
