using Microsoft.Extensions.Options;
using Cyrerix.Edge.Camera;
using Cyrerix.Services;
using Cyrerix.Services.Detection;
using Cyrerix.Services.Zigbee;

namespace Cyrerix.Edge;

/// <summary>
/// The edge box (<c>--edge</c>): one outbound link per camera, HTTP relay and Zigbee gateway named
/// under <c>CyrerixEdge</c>, and a loopback web host the edge updater probes.
/// </summary>
public static class EdgeHost
{
    /// <summary>Where the updater reads <c>/edge-health</c> and <c>/edge-status</c> (UpdateOptions).</summary>
    public const string Url = "http://127.0.0.1:5080";

    public static async Task<int> RunAsync(string[] args)
    {
        // Configuration is built by the shared host setup with the real args, so the builder below
        // gets empty Args to keep them from being read twice.
        var contentRoot = HostConfig.ContentRoot();
        var config = HostConfig.Build(contentRoot, args);
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = contentRoot,
            EnvironmentName = HostConfig.EnvironmentName()
        });
        builder.Configuration.AddConfiguration(config);
        // The server's Urls from appsettings.json do not apply: the edge answers the updater here only.
        builder.WebHost.UseUrls(Url);

        // Both are registered; each only takes effect when the process runs under its own service
        // manager (the unit cyrerix-edge, the Windows service CyrerixEdge).
        builder.Services.AddSystemd();
        builder.Services.AddWindowsService(o => o.ServiceName = "CyrerixEdge");

        var edge = config.GetSection("CyrerixEdge");
        string cyrerixUrl;
        string? insecure = null;
        try
        {
            cyrerixUrl = EdgeServerUrl.Require(edge["CyrerixUrl"] ?? "", config.GetValue(EdgeServerUrl.AllowInsecureKey, false), w => insecure = w);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<EdgeState>();
        builder.Services.AddHealthChecks().AddCheck<EdgeHealthCheck>("edge");
        // The detector loads only when a camera's config asks for detection on the edge
        // (EdgeDetectionRunner starts it).
        builder.Services.AddDetectionRuntime(config, loadOnStart: false);
        builder.Services.AddSingleton<IZigbeeCoordinatorFactory, EmberZNetCoordinatorFactory>();

        // One service per entry, added as plain singletons: AddHostedService keeps only the first
        // of one type.
        foreach (var camera in edge.GetSection("Cameras").Get<CameraConfig[]>() ?? [])
            builder.Services.AddSingleton<IHostedService>(sp => new EdgeConnectionService(
                cyrerixUrl,
                new CameraInstance(camera, sp.GetRequiredService<ILogger<CameraInstance>>()),
                sp.GetRequiredService<ILogger<EdgeConnectionService>>(),
                secret: camera.Secret,
                state: sp.GetRequiredService<EdgeState>(),
                detector: sp.GetRequiredService<IObjectDetector>(),
                detectionOptions: sp.GetRequiredService<IOptions<DetectionOptions>>().Value,
                time: sp.GetRequiredService<TimeProvider>()));
        foreach (var relay in edge.GetSection("HttpRelays").Get<HttpRelayConfig[]>() ?? [])
            builder.Services.AddSingleton<IHostedService>(sp => new EdgeHttpRelay(
                cyrerixUrl, relay, sp.GetRequiredService<EdgeState>(), sp.GetRequiredService<ILogger<EdgeHttpRelay>>()));
        foreach (var gateway in edge.GetSection("ZigbeeGateways").Get<ZigbeeCoordinatorConfig[]>() ?? [])
            builder.Services.AddSingleton<IHostedService>(sp => new EdgeZigbeeCoordinator(
                cyrerixUrl, gateway, sp.GetRequiredService<IZigbeeCoordinatorFactory>(),
                sp.GetRequiredService<EdgeState>(), sp.GetRequiredService<ILogger<EdgeZigbeeCoordinator>>()));

        await using var app = builder.Build();
        if (insecure is not null) app.Logger.LogWarning("{Warning}", insecure);
        app.Logger.LogInformation("Cyrerix edge {Version} for {Server}; data directory {DataDir}", AppInfo.Display, cyrerixUrl, DataPaths.DataDir);
        DetectionRuntime.ConfigureNativeLibrary(config[$"{DetectionOptions.Section}:NativeLibraryPath"], app.Logger);

        app.MapHealthChecks("/edge-health");
        // The names the updater reads: version and live_viewers (HttpHealthProbe), updateHint
        // (UpdaterService's EdgeStatusBody).
        app.MapGet("/edge-status", (EdgeState state) => Results.Json(new Dictionary<string, object?>
        {
            ["version"] = AppInfo.Version,
            ["live_viewers"] = state.AnyLiveViewer,
            ["updateHint"] = state.UpdateHintVersion,
            ["serverVersion"] = state.ServerVersion,
            ["cameras"] = state.Cameras,
        }));

        await app.RunAsync();
        return 0;
    }
}
