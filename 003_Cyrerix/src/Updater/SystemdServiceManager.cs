namespace Cyrerix.Updater;

/// <summary>The service as a systemd unit, driven through <c>systemctl</c>.</summary>
public sealed class SystemdServiceManager(string unit) : IServiceManager
{
    public async Task StopAsync(CancellationToken ct)
    {
        // systemctl stop waits for the unit to be down; the unit's own stop timeout kills a
        // service that does not stop.
        var (code, output) = await ServiceManagers.RunAsync("systemctl", ct, "stop", unit);
        if (code != 0)
            throw new UpdateException($"systemctl stop {unit} failed: {output.Trim()}");
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // With Type=notify, systemctl start returns once the service reports it has started.
        var (code, output) = await ServiceManagers.RunAsync("systemctl", ct, "start", unit);
        if (code != 0)
            throw new UpdateException($"systemctl start {unit} failed: {output.Trim()}");
    }

    public async Task<bool> IsRunningAsync(CancellationToken ct)
        => (await ServiceManagers.RunAsync("systemctl", ct, "is-active", "--quiet", unit)).Code == 0;
}
