/*
 * Maps domain values to the strings pages render: timestamps moved into a tenant's zone through a
 * TenantClock or a TimeZoneInfo, compact durations, and CSS class, icon class and label triples
 * for severities and statuses. Every helper is static and keeps no state of its own; time helpers
 * read only the clock passed in, and value formatting is handed to SensorMeta. The switch
 * expressions all end in a default arm, so an enum value not listed gets a neutral class or label
 * instead of throwing. Several single-string helpers read from a tuple helper, keeping a badge's
 * class, icon and label in step.
 */
using Cyrerix.Services;

namespace Cyrerix.Models;

public static class DisplayHelpers
{
    /// <summary>Format a UTC time for display in the tenant's local timezone.</summary>
    public static string Timestamp(DateTime utc, TenantClock clock) =>
        clock.ToLocal(utc).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Minute-precision version of Timestamp, converting through the same clock.
    /// </summary>
    public static string TimestampShort(DateTime utc, TenantClock clock) =>
        clock.ToLocal(utc).ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Format a UTC instant in a given timezone — for pages where each row belongs to its own tenant.
    /// </summary>
    public static string TimestampShort(DateTime utc, TimeZoneInfo zone) =>
        utc.ToTenantTime(zone).ToString("yyyy-MM-dd HH:mm");

    /// <summary>
    /// Compares calendar dates in the tenant's zone rather than elapsed hours: 23:50 yesterday
    /// viewed at 00:10 reads "Yesterday 23:50". Anything older, or any future date, falls to "dd
    /// MMM HH:mm", which carries no year.
    /// </summary>
    public static string FormatLastSeen(DateTime utc, TenantClock clock)
    {
        // Both sides must be in the tenant's zone; comparing against a UTC date would move the
        // Today/Yesterday boundary by the zone offset.
        var t = clock.ToLocal(utc);
        var today = clock.Today;

        string body;
        if (t.Date == today) body = $"Today {t:HH:mm}";
        else if (t.Date == today.AddDays(-1)) body = $"Yesterday {t:HH:mm}";
        else body = t.ToString("dd MMM HH:mm");

        return body;
    }

    /// <summary>Last-contact time, or "No contact yet" if the person has never been seen (not the 01 Jan 1970 the raw UTC value renders as).</summary>
    public static string FormatLastContact(Person person, TenantClock clock) =>
        person.HasReported ? FormatLastSeen(person.LastSeen, clock) : "No contact yet";

    /// <summary>
    /// Truncates at every step instead of rounding: 59.9 s gives "59 s", 90 min gives "1 h 30 min",
    /// 50 h gives "2 d 2 h". A negative span has TotalSeconds below 60, so it prints as a negative
    /// seconds count.
    /// </summary>
    public static string FormatDuration(TimeSpan d)
    {
        if (d.TotalSeconds < 60) return $"{(int)d.TotalSeconds} s";
        if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes} min";
        // Minutes are zero-padded here ("3 h 05 min"), while hours in the day form below are not.
        if (d.TotalHours < 24)   return $"{(int)d.TotalHours} h {d.Minutes:00} min";
        return $"{(int)d.TotalDays} d {d.Hours} h";
    }

    /// <summary>
    /// Unclassified and any unlisted value get "sev-none", so an incident without a severity looks
    /// different from an Info one.
    /// </summary>
    public static string SeverityClass(IncidentSeverity s) => s switch
    {
        IncidentSeverity.Critical      => "sev-critical",
        IncidentSeverity.High          => "sev-high",
        IncidentSeverity.Medium        => "sev-medium",
        IncidentSeverity.Low           => "sev-low",
        IncidentSeverity.Info => "sev-info",
        _                              => "sev-none",
    };

    /// <summary>For a raw event (pre-correlation).</summary>
    public static string SeverityClass(EventSeverity s) => s switch
    {
        EventSeverity.Critical => "sev-critical",
        EventSeverity.High     => "sev-high",
        EventSeverity.Medium   => "sev-medium",
        EventSeverity.Low      => "sev-low",
        _                      => "sev-info",
    };

    /// <summary>
    /// Low and Info share an icon; SeverityColor gives them different colours.
    /// </summary>
    public static string SeverityIcon(IncidentSeverity s) => s switch
    {
        IncidentSeverity.Critical      => "bi-exclamation-octagon-fill",
        IncidentSeverity.High          => "bi-exclamation-triangle-fill",
        IncidentSeverity.Medium        => "bi-exclamation-circle",
        IncidentSeverity.Low           => "bi-info-circle",
        IncidentSeverity.Info => "bi-info-circle",
        _                              => "bi-dash-circle",
    };

    /// <summary>
    /// The raw-event variant has no "none" case: anything not listed shows the info icon, matching
    /// the EventSeverity SeverityClass fallback to "sev-info".
    /// </summary>
    public static string SeverityIcon(EventSeverity s) => s switch
    {
        EventSeverity.Critical => "bi-exclamation-octagon-fill",
        EventSeverity.High     => "bi-exclamation-triangle-fill",
        EventSeverity.Medium   => "bi-exclamation-circle",
        EventSeverity.Low      => "bi-info-circle",
        _                      => "bi-info-circle",
    };

    /// <summary>
    /// Every other severity prints its enum member name as is, so renaming a member changes the
    /// text users see.
    /// </summary>
    public static string SeverityLabel(IncidentSeverity s) =>
        s == IncidentSeverity.Unclassified ? "Unclassified" : s.ToString();

    /// <summary>
    /// Returns CSS custom-property references, so the actual colours come from the stylesheet's
    /// variables.
    /// </summary>
    public static string SeverityColor(IncidentSeverity s) => s switch
    {
        IncidentSeverity.Critical      => "var(--critical)",
        IncidentSeverity.High          => "var(--danger)",
        IncidentSeverity.Medium        => "var(--warning)",
        IncidentSeverity.Low           => "var(--neutral)",
        IncidentSeverity.Info => "var(--offline)",
        _                              => "var(--border-light)",
    };

    /// <summary>
    /// Unlisted event severities take the Info colour, whereas unlisted incident severities above
    /// get the border colour.
    /// </summary>
    public static string SeverityColor(EventSeverity s) => s switch
    {
        EventSeverity.Critical => "var(--critical)",
        EventSeverity.High     => "var(--danger)",
        EventSeverity.Medium   => "var(--warning)",
        EventSeverity.Low      => "var(--neutral)",
        _                      => "var(--offline)",
    };

    /// <summary>
    /// An unlisted status shows its own enum name as the label rather than a fixed "Unknown".
    /// </summary>
    public static (string Badge, string Icon, string Label) IncidentStatusBadge(IncidentStatus s) => s switch
    {
        IncidentStatus.Ongoing  => ("st-ongoing",  "bi-circle-fill",       "Ongoing"),
        IncidentStatus.Resolved => ("st-resolved", "bi-check-circle",      "Resolved"),
        _                       => ("st-unknown",  "bi-question-circle",  s.ToString()),
    };

    /// <summary>
    /// Any status other than Online, Warning and Offline gets the neutral unknown class, icon and
    /// label.
    /// </summary>
    public static (string Badge, string Icon, string Label) SensorStatusBadgeParts(SensorStatus s) => s switch
    {
        SensorStatus.Online  => ("st-online",  "bi-check-circle-fill",          "Online"),
        SensorStatus.Warning => ("st-warning", "bi-exclamation-triangle-fill",  "Warning"),
        SensorStatus.Offline => ("st-offline", "bi-x-circle-fill",              "Offline"),
        _                    => ("st-unknown", "bi-question-circle",            "Unknown"),
    };

    /// <summary>
    /// Takes the class from SensorStatusBadgeParts, so the badge and its parts cannot disagree.
    /// </summary>
    public static string SensorStatusBadge(SensorStatus s) => SensorStatusBadgeParts(s).Badge;

    /// <summary>
    /// Same four-way split as the badge, with grey for every unlisted status.
    /// </summary>
    public static string SensorStatusDot(SensorStatus s) => s switch
    {
        SensorStatus.Online  => "dot-green",
        SensorStatus.Warning => "dot-yellow",
        SensorStatus.Offline => "dot-red",
        _                    => "dot-gray",
    };

    public static string SensorStatusText(SensorStatus s) => s switch
    {
        SensorStatus.Online  => "text-success",
        SensorStatus.Warning => "text-warning",
        SensorStatus.Offline => "text-danger",
        _                    => "text-faint",
    };

    /// <summary>The class for a sensor's value: <c>text-danger</c> when the reading is active
    /// (see <see cref="SensorMeta.IsActive"/>) and the sensor is neither offline nor in warning,
    /// otherwise <paramref name="fallback"/>.</summary>
    public static string SensorValueClass(SensorType type, double? value, SensorStatus status, string fallback = "", bool hasLimits = false) =>
        status is SensorStatus.Offline or SensorStatus.Warning || SensorMeta.IsActive(type, value, hasLimits) != true
            ? fallback
            : "text-danger";

    /// <summary>Renders one event's numeric value for display, preferring the event's own <see
    /// cref="NormalizedEvent.NumericUnit"/> over the sensor's default — and, when the
    /// sensor type is known, the type's own formatting.</summary>
    public static string EventValue(NormalizedEvent e, SensorType? sensorType)
    {
        // The event's own unit wins; the type's default unit fills in only when the event carries
        // none, and IsMeasurement tells FormatValue whether the event reports a measurement at
        // all.
        if (sensorType is { } t)
            return SensorMeta.FormatValue(t, e.NumericValue, e.NumericUnit ?? SensorMeta.GetDefaultUnit(t), IsMeasurement(e));
        // Without a sensor type, G4 keeps at most four significant digits (3.14159 gives "3.142"),
        // and Trim removes the stray space when value or unit is null, so a null value with no
        // unit gives an empty string.
        return $"{e.NumericValue?.ToString("G4")} {e.NumericUnit}".Trim();
    }

    /// <summary>A human-readable limit line — "95 °F", "0.5" — formatted with the current culture.</summary>
    public static string LimitText(double limit, string unit) =>
        $"{limit.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture)} {unit}".TrimEnd();

    /// <summary>True when an event reports a measurement at all.</summary>
    public static bool IsMeasurement(NormalizedEvent e) => e.EventType is "SensorReading" or "ThresholdExceeded";

    /// <summary>Live state of a person's check-in cycle.</summary>
    public static (string Badge, string Icon, string Label) PersonStatusBadgeParts(PersonStatus s) => s switch
    {
        PersonStatus.Online  => ("st-online",  "bi-check-circle-fill",          "Online"),
        PersonStatus.PanicAlarm   => ("st-panic",   "bi-exclamation-octagon-fill",   "Panic alarm"),
        PersonStatus.Offline => ("st-offline", "bi-x-circle-fill",              "Offline"),
        _                    => ("st-unknown", "bi-question-circle",            "Unknown"),
    };

    /// <summary>
    /// Any status other than Active, Suspended and Expired, not only an explicit revoked one, is
    /// shown as "Revoked".
    /// </summary>
    public static (string Badge, string Icon, string Label) ApiKeyStatusBadgeParts(ApiKeyStatus s) => s switch
    {
        ApiKeyStatus.Active => ("st-online", "bi-check-circle-fill", "Active"),
        ApiKeyStatus.Suspended => ("st-warning", "bi-pause-circle-fill", "Suspended"),
        ApiKeyStatus.Expired => ("st-offline", "bi-clock-history", "Expired"),
        _ => ("st-unknown", "bi-x-circle", "Revoked"),
    };

    /// <summary>
    /// The boolean badges reuse the online and unknown classes, so an active schedule or armed
    /// state is styled like an online sensor.
    /// </summary>
    public static (string Badge, string Icon, string Label) ScheduleStatusBadgeParts(bool active) => active
        ? ("st-online", "bi-check-circle-fill", "Active")
        : ("st-unknown", "bi-dash-circle", "Inactive");

    /// <summary>
    /// Armed uses the filled shield icon, disarmed the outline one.
    /// </summary>
    public static (string Badge, string Icon, string Label) ArmedStatusBadgeParts(bool armed) => armed
        ? ("st-online", "bi-shield-lock-fill", "Armed")
        : ("st-unknown", "bi-shield", "Disarmed");

    /// <summary>
    /// Takes the class from PersonStatusBadgeParts, so a panic alarm yields "st-panic".
    /// </summary>
    public static string PersonStatusBadge(PersonStatus s) => PersonStatusBadgeParts(s).Badge;

    /// <summary>
    /// C1–C5 confidence surface: short code, badge colour, tooltip text.
    /// Display-only helper so pages do not duplicate the mapping.
    /// </summary>
    public static (string Short, string Colour, string Tooltip) Confidence(IncidentConfidence c) => c switch
    {
        IncidentConfidence.C1_Unconfirmed => ("C1", "sev-info", "C1 Unconfirmed: single unverified report"),
        IncidentConfidence.C2_Suspected => ("C2", "sev-medium", "C2 Suspected: some corroborating signal"),
        IncidentConfidence.C3_Probable => ("C3", "sev-low",    "C3 Probable: multiple consistent sources"),
        IncidentConfidence.C4_Confirmed => ("C4", "st-online",  "C4 Confirmed: verified by an operator"),
        IncidentConfidence.C5_Verified => ("C5", "st-online",  "C5 Verified: independently verified"),
        _                     => (c.ToString(), "sev-info", c.ToString()),
    };

    /// <summary>
    /// Icon for a canonical SemanticType <i>Domain</i>, one definition shared by every page
    /// that shows one.
    /// </summary>
    public static string DomainIcon(string domain) => domain switch
    {
        "Intrusion"      => "bi-shield-exclamation",
        "Fire"           => "bi-fire",
        "Medical"        => "bi-heart-pulse",
        "Panic"          => "bi-exclamation-octagon",
        "AccessControl"  => "bi-door-open",
        "Environmental"  => "bi-thermometer-half",
        "System"         => "bi-gear",
        "Automation"     => "bi-lightning",
        "Video"          => "bi-camera-video",
        "OpenClose"      => "bi-door-closed",
        "Person"         => "bi-person-badge",
        "Unknown"        => "bi-question-circle",
        "Camera"         => "bi-camera-video",
        "Power"          => "bi-plug",
        "Network"        => "bi-wifi",
        _                => "bi-circle",
    };
}
