/*
 * Builds and runs the updater as a generic host. Configuration comes from the shared host config
 * and is merged into the builder. Logs go to the console and to a daily file under the updater's
 * log folder. Systemd and Windows service support are registered, `UpdateOptions` is bound to the
 * "Updates" section, and two named HTTP clients and an `UpdateFiles` singleton are added for
 * `UpdaterService`. The process exit code is whatever `Environment.ExitCode` holds once the host
 * stops.
 */
using Serilog;

namespace Cyrerix.Updater;

public static class UpdaterHost
{
    /// <summary>Exit code the service unit turns into an immediate start of the new binary.</summary>
    public const int ExitRestartOnNewBinary = 75;

    public static async Task<int> RunAsync(string[] args)
    {
        var contentRoot = Cyrerix.Services.HostConfig.ContentRoot();
        var config = Cyrerix.Services.HostConfig.Build(contentRoot, args);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = [],
            ContentRootPath = contentRoot,
            EnvironmentName = Cyrerix.Services.HostConfig.EnvironmentName()
        });
        builder.Configuration.AddConfiguration(config);

        var stateDir = UpdaterPaths.ResolveStateDir(Cyrerix.Services.DataPaths.DataDir);

        builder.Services.AddSerilog(lc =>
        {
            // Each log file is capped at 1024 * 1024 * 1024 bytes (1 GiB), and 30 rolled files are
            // kept.
            lc.MinimumLevel.Information()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(Path.Combine(UpdaterPaths.LogDir(stateDir, Cyrerix.Services.DataPaths.DataDir), "updater-.log"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        });

        // Each of these two calls only changes behaviour when the process actually runs under
        // systemd or the Windows service manager, so both can be registered on every platform.
        builder.Services.AddSystemd();
        builder.Services.AddWindowsService(o => o.ServiceName = "CyrerixUpdater");

        builder.Services.Configure<UpdateOptions>(config.GetSection(UpdateOptions.Section));
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddHttpClient("updater", c =>
        {
            // The 30-minute timeout covers whole release downloads, not just the manifest fetch.
            c.Timeout = TimeSpan.FromMinutes(30);
            c.DefaultRequestHeaders.UserAgent.ParseAdd($"Cyrerix-Updater/{Cyrerix.Services.AppInfo.Version}");
        });
        // This client matches "updater" except that its primary handler comes from
        // `ServerReleaseSource.CreateHandler`.
        builder.Services.AddHttpClient("updater-edge", c =>
        {
            c.Timeout = TimeSpan.FromMinutes(30);
            c.DefaultRequestHeaders.UserAgent.ParseAdd($"Cyrerix-Updater/{Cyrerix.Services.AppInfo.Version}");
        }).ConfigurePrimaryHttpMessageHandler(ServerReleaseSource.CreateHandler);
        builder.Services.AddSingleton(new UpdateFiles(Cyrerix.Services.DataPaths.DataDir, stateDir));
        builder.Services.AddHostedService<UpdaterService>();

        using var host = builder.Build();
        await host.RunAsync();
        // The run's result is taken from `Environment.ExitCode` rather than a fixed value, so a
        // code set while the host ran, such as `ExitRestartOnNewBinary`, reaches the service unit.
        return Environment.ExitCode;
    }
}
