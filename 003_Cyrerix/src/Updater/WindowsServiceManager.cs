/*
 * Controls one Windows service by running sc.exe and taskkill.exe, and reads its state by
 * searching the text of "sc query" for a state name. A stop waits up to 45 s and then force-kills
 * the process, allowing 10 s more before it fails. A start waits up to 5 minutes for RUNNING.
 */
namespace Cyrerix.Updater;

public sealed class WindowsServiceManager(string service) : IServiceManager
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromMinutes(5);

    public async Task StopAsync(CancellationToken ct)
    {
        if (await StateAsync(ct) == "STOPPED") return;
        await ServiceManagers.RunAsync("sc.exe", ct, "stop", service);
        if (!await WaitForAsync("STOPPED", StopTimeout, ct))
        {
            await ServiceManagers.RunAsync("taskkill.exe", ct, "/F", "/FI", $"SERVICES eq {service}");
            if (!await WaitForAsync("STOPPED", TimeSpan.FromSeconds(10), ct))
                throw new UpdateException($"Service {service} did not stop.");
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        var (code, output) = await ServiceManagers.RunAsync("sc.exe", ct, "start", service);
        // A non-zero exit whose output contains "1056" is not treated as a failure, but the
        // service must still reach RUNNING.
        if (code != 0 && !output.Contains("1056", StringComparison.Ordinal))
            throw new UpdateException($"sc start {service} failed: {output}");
        if (!await WaitForAsync("RUNNING", StartTimeout, ct))
            throw new UpdateException($"Service {service} did not reach RUNNING.");
    }

    public async Task<bool> IsRunningAsync(CancellationToken ct)
        => await StateAsync(ct) == "RUNNING";

    private async Task<string?> StateAsync(CancellationToken ct)
    {
        var (_, output) = await ServiceManagers.RunAsync("sc.exe", ct, "query", service);
        // The first listed name found in the text wins. Null means no name matched, for example
        // when the query fails, so `StopAsync` then goes on to issue "sc stop".
        foreach (var state in (string[])["STOPPED", "START_PENDING", "STOP_PENDING", "RUNNING"])
            if (output.Contains(state, StringComparison.Ordinal)) return state;
        return null;
    }

    private async Task<bool> WaitForAsync(string state, TimeSpan timeout, CancellationToken ct)
    {
        // The loop polls every 500 ms against the wall clock, so 45 s allows about 90 queries.
        // Cancellation throws from the query or from `Task.Delay` instead of returning false.
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            if (await StateAsync(ct) == state) return true;
            await Task.Delay(500, ct);
        }
        return false;
    }
}
