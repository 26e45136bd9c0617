namespace Cyrerix.Updater;

public sealed partial class UpdateRunner
{
    /// <summary>
    /// One source's turn: fetch and verify its manifest, weigh it with <see cref="UpdatePolicy"/>,
    /// and install when the policy and the caller allow it. Null when the source offers nothing to
    /// act on — nothing published, nothing newer, or a release that will not be installed — so the
    /// caller asks the next source.
    /// </summary>
    async Task<RunOutcome?> CheckOneAsync(IReleaseSource source, bool installAllowedNow, CancellationToken ct)
    {
        if (await source.GetManifestAsync(ct) is not { } fetched)
        {
            // Said only when no source answered before, so an earlier source's answer stays shown.
            if (ReferenceEquals(source, _sources[^1]) && _status.State == UpdaterState.Checking)
                Report(s => s with
                {
                    State = UpdaterState.UpToDate,
                    AvailableVersion = null,
                    AvailableNotes = null,
                    AvailableLongMigration = false,
                    ViewerWaitStartedUtc = null,
                    Message = $"Nothing is published on {source.Describe}.",
                    LastCheckUtc = Now
                });
            return null;
        }

        var verified = _verifier.Verify(fetched.Manifest, fetched.Signature, ChecksFor(source));
        var m = verified.Manifest;
        // The release `current` points at is what runs, and what a rollback returns to.
        var previous = _layout.CurrentVersion() ?? _status.InstalledVersion;
        if (!SemVersion.TryParse(previous, out var installed))
            throw new UpdateException($"The installed version '{previous}' is not a semantic version; install {m.Version} manually.");

        // Live viewers only matter when there is something newer to hold back.
        var viewers = m.SemVersion > installed && (await SafeProbeAsync(ct)).LiveViewers;
        var (decision, reason) = UpdatePolicy.Decide(new PolicyInput(
            installed, m, _options.EffectiveMode, _options.Window, _options.PinVersion,
            _status.BadVersions.ToHashSet(StringComparer.Ordinal), _status.SkippedVersion, _status.ApprovedVersion,
            _time.GetLocalNow().DateTime, viewers, _status.ViewerWaitStartedUtc, Now, _options.MaxViewerWaitHours));

        var offered = decision != UpdateDecision.UpToDate;
        // An install the caller holds back (the fleet spread) waits as Available.
        var installNow = decision == UpdateDecision.Install && installAllowedNow;
        Report(s => s with
        {
            State = decision switch
            {
                UpdateDecision.UpToDate => UpdaterState.UpToDate,
                UpdateDecision.Blocked => UpdaterState.Blocked,
                UpdateDecision.WaitForApproval => UpdaterState.WaitingForApproval,
                UpdateDecision.WaitForWindow => UpdaterState.WaitingForWindow,
                UpdateDecision.WaitForViewers => UpdaterState.WaitingForViewers,
                _ => UpdaterState.Available,
            },
            InstalledVersion = previous,
            AvailableVersion = offered ? m.Version : null,
            AvailableNotes = offered ? m.Notes : null,
            AvailableLongMigration = offered && (m.Migration?.Long ?? false),
            // The viewer wait opens at its first pass and is kept until the install, so
            // MaxViewerWaitHours counts from there.
            ViewerWaitStartedUtc = decision switch
            {
                UpdateDecision.WaitForViewers => s.ViewerWaitStartedUtc ?? Now,
                UpdateDecision.Install => s.ViewerWaitStartedUtc,
                _ => null,
            },
            Message = decision == UpdateDecision.Install && !installNow ? $"{m.Version} will be installed shortly." : reason,
            LastCheckUtc = Now
        });

        return decision switch
        {
            UpdateDecision.UpToDate or UpdateDecision.Blocked => null,
            UpdateDecision.Install when installNow => await InstallAsync(verified, source, previous, ct),
            _ => RunOutcome.Waiting,
        };
    }

    /// <summary>Stops the service, points <c>current</c> at <paramref name="version"/> and starts it again.</summary>
    async Task SwitchToAsync(string version, CancellationToken ct)
    {
        await _service.StopAsync(ct);
        _layout.SwitchTo(version);
        await _service.StartAsync(ct);
    }
}
