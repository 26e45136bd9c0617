namespace Cyrerix.Updater;

/// <summary>
/// Everything the policy decision needs, and nothing more: no clock reads, no
/// files, no network. Local time stamps are caller supplied so that nothing in
/// here depends on the system zone.
/// </summary>
public sealed record PolicyInput(
    SemVersion Installed,
    ReleaseManifest Available,
    UpdateMode Mode,
    string? Window,
    string? PinVersion,
    IReadOnlySet<string> BadVersions,
    string? SkippedVersion,
    string? ApprovedVersion,
    DateTime LocalNow,
    bool LiveViewers = false,
    DateTime? ViewerWaitStartedUtc = null,
    DateTime UtcNow = default,
    int MaxViewerWaitHours = 24);

/// <summary>
/// The upgrade rules, as one small pure function so they can be tested
/// exhaustively without services, files or HTTP.
/// </summary>
public static class UpdatePolicy
{
    public static (UpdateDecision Decision, string Reason) Decide(PolicyInput p)
    {
        // The checks run in a fixed order and the first match decides, so the reason shown is the
        // highest ranking block; reordering changes what administrators see.
        var available = p.Available.SemVersion;
        if (available <= p.Installed)
            return (UpdateDecision.UpToDate, $"Running {p.Installed}, the newest on the channel is {available}.");

        // A version that failed its health check stays failed until a newer version exists.
        if (p.BadVersions.Contains(available.ToString()))
            return (UpdateDecision.Blocked, $"{available} failed its health check here before; waiting for a newer release.");

        // A pin blocks only newer versions; an unparsable pin is ignored rather than blocking
        // everything.
        if (!string.IsNullOrEmpty(p.PinVersion) && SemVersion.TryParse(p.PinVersion, out var pinned) && available > pinned)
            return (UpdateDecision.Blocked, $"Pinned to {pinned}.");

        if (string.Equals(p.SkippedVersion, available.ToString(), StringComparison.Ordinal))
            return (UpdateDecision.Blocked, $"{available} was skipped by an administrator.");

        // An installation older than the release's minimum upgrade source is blocked in every
        // mode, since a direct jump is not supported.
        if (!string.IsNullOrEmpty(p.Available.MinUpgradeFrom)
            && SemVersion.TryParse(p.Available.MinUpgradeFrom, out var minFrom)
            && p.Installed < minFrom)
            return (UpdateDecision.Blocked, $"{available} requires upgrading from {minFrom} or newer first; install {minFrom} manually.");

        if (p.Mode == UpdateMode.Off)
            return (UpdateDecision.Blocked, "Automatic updates are off.");

        var approved = string.Equals(p.ApprovedVersion, available.ToString(), StringComparison.Ordinal);
        if (p.Mode == UpdateMode.Approve && !approved)
            return (UpdateDecision.WaitForApproval, $"{available} is available and waits for an administrator's approval.");

        // Approval alone skips the window, except a release with a long migration, which still
        // waits for it.
        var waitsForWindow = p.Mode == UpdateMode.Auto || (p.Available.Migration?.Long ?? false);
        if (waitsForWindow && !InWindow(p.Window, p.LocalNow))
            return (UpdateDecision.WaitForWindow, $"{available} will be installed in the window {p.Window}.");

        // Viewers delay the install at most MaxViewerWaitHours from the first wait, e.g. waiting
        // since 01:00 UTC with 24 hours allows the install from 01:00 UTC the next day; without a
        // start time the wait is zero and viewers always delay.
        if (p.LiveViewers
            && (p.ViewerWaitStartedUtc is { } since ? p.UtcNow - since : TimeSpan.Zero) < TimeSpan.FromHours(p.MaxViewerWaitHours))
            return (UpdateDecision.WaitForViewers, "Someone is watching live video; the update waits until the view is closed.");

        return (UpdateDecision.Install, $"Installing {available}.");
    }

    /// <summary>True inside "HH:mm-HH:mm"; the window may cross midnight. Empty or unset always allows.</summary>
    public static bool InWindow(string? window, DateTime localNow)
    {
        if (string.IsNullOrWhiteSpace(window)) return true;
        var parts = window.Split('-', 2, StringSplitOptions.TrimEntries);
        if (parts.Length != 2
            || !TimeOnly.TryParseExact(parts[0], "HH:mm", System.Globalization.CultureInfo.InvariantCulture, default, out var from)
            || !TimeOnly.TryParseExact(parts[1], "HH:mm", System.Globalization.CultureInfo.InvariantCulture, default, out var to))
            throw new FormatException($"Update window '{window}' is not \"HH:mm-HH:mm\".");

        var now = TimeOnly.FromDateTime(localNow);
        // A window crossing midnight, e.g. 22:00-02:00, matches 23:30 and 01:00 but not 02:00; the
        // end is exclusive.
        return from <= to ? now >= from && now < to : now >= from || now < to;
    }
}
