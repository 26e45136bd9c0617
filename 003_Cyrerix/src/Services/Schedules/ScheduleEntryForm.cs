/*
 * Converts schedule entries between their stored form, with minute counts and nullable moments,
 * and an editable form whose clock fields are "HH:mm" text. FromEntry renders minutes as text,
 * ToEntry parses the text back with Minutes, and ToDefinition applies ToEntry to each form in
 * turn.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Models;

namespace Cyrerix.Services.Schedules;

/// <summary>
/// One schedule entry as the UI edits it, with clock fields as text ready for an
/// &lt;input type="time"&gt;. Values may be out of range while being edited; nothing here throws on them.
/// </summary>
public sealed class ScheduleEntryForm
{
    public ScheduleEntryKind Kind { get; set; }
    public ScheduleEffect Effect { get; set; }
    public List<DayOfWeek> Days { get; set; } = new();
    public bool AllDay { get; set; }
    public string StartTime { get; set; } = "08:00";
    public string EndTime { get; set; } = "17:00";
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }

    /// <summary>
    /// Weekday default: an Exclude covers 12:00–13:00 and an Include covers 08:00–17:00, Monday to
    /// Friday.
    /// </summary>
    public static ScheduleEntryForm NewWeekly(ScheduleEffect effect) => new()
    {
        Kind = ScheduleEntryKind.Weekly,
        Effect = effect,
        Days = [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
        StartTime = effect == ScheduleEffect.Exclude ? "12:00" : "08:00",
        EndTime = effect == ScheduleEffect.Exclude ? "13:00" : "17:00",
    };

    public static ScheduleEntryForm NewOnce(ScheduleEffect effect) => new()
    {
        Kind = ScheduleEntryKind.Once,
        Effect = effect,
    };

    public static ScheduleEntryForm FromEntry(ScheduleEntry entry) => new()
    {
        Kind = entry.Kind,
        Effect = entry.Effect,
        Days = [.. entry.Days],
        AllDay = entry.Kind == ScheduleEntryKind.Weekly && entry.FromMinutes == 0 && entry.ToMinutes == 1440,
        StartTime = ClockText(entry.FromMinutes),
        EndTime = ClockText(entry.ToMinutes % 1440),
        StartsAt = entry.From,
        EndsAt = entry.To,
    };

    public ScheduleEntry ToEntry()
    {
        if (Kind == ScheduleEntryKind.Once)
        {
            // Once entries keep only their two moments; days and clock text are dropped.
            return new ScheduleEntry { Kind = Kind, Effect = Effect, From = StartsAt, To = EndsAt };
        }
        var from = AllDay ? 0 : Minutes(StartTime);
        var to = AllDay ? 1440 : Minutes(EndTime);
        // An end of "00:00" means midnight at the close of the day, so 0 becomes 1440 rather than
        // an empty span.
        if (to == 0)
        {
            to = 1440;
        }
        // Distinct keeps one copy of a day picked twice.
        return new ScheduleEntry { Kind = Kind, Effect = Effect, Days = [.. Days.Distinct()], FromMinutes = from, ToMinutes = to };
    }

    public static ScheduleDefinition ToDefinition(IEnumerable<ScheduleEntryForm> forms) =>
        new() { Entries = forms.Select(f => f.ToEntry()).ToList() };

    /// <summary>Minutes past midnight, or -1 when the text is not a clock time. Both 08:30 and 8:30 read.</summary>
    public static int Minutes(string? text) =>
        TimeOnly.TryParseExact(text?.Trim(), ["HH:mm", "H:mm", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
            ? time.Hour * 60 + time.Minute : -1;

    private static string ClockText(int minutes)
    {
        // The clamp keeps the text within "00:00" to "23:59"; for example, 1500 shows as "23:59".
        minutes = Math.Clamp(minutes, 0, 24 * 60 - 1);
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }
}
