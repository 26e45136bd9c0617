using System.Diagnostics;

namespace Cyrerix.Updater;

/// <summary>The service manager of this platform, and the one way the updater runs a tool and reads its answer.</summary>
public static class ServiceManagers
{
    /// <summary>The Windows service control manager on Windows, systemd elsewhere.</summary>
    public static IServiceManager For(string service) =>
        OperatingSystem.IsWindows() ? new WindowsServiceManager(service) : new SystemdServiceManager(service);

    /// <summary>
    /// Runs <paramref name="file"/> with <paramref name="args"/> to its end; the exit code and what it
    /// printed, standard output followed by standard error. A file that cannot be started throws
    /// <see cref="System.ComponentModel.Win32Exception"/>.
    /// </summary>
    public static async Task<(int Code, string Output)> RunAsync(string file, CancellationToken ct, params string[] args)
    {
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new UpdateException($"Could not start {file}.");
        // Both streams are read while waiting, so a child that fills one pipe cannot block.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);
        return (process.ExitCode, await stdout + await stderr);
    }
}
