using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace Cyrerix.Services.Detection;

/// <summary>Service registration for object detection.</summary>
public static class DetectionRuntimeRegistration
{
    /// <summary>
    /// Registers the detection options and <see cref="RfDetrDetector"/> as the object detector.
    /// With <paramref name="loadOnStart"/> a hosted service, added once, starts and stops the
    /// detector with the host.
    /// </summary>
    public static IServiceCollection AddDetectionRuntime(
        this IServiceCollection services, IConfiguration config, bool loadOnStart = true)
    {
        services.Configure<DetectionOptions>(config.GetSection("Detection"));
        // TryAdd keeps registrations made earlier, so calling this twice registers once.
        services.TryAddSingleton<RfDetrDetector>();
        // Resolves to the same singleton, so the interface and the concrete type share one
        // detector.
        services.TryAddSingleton<IObjectDetector>(static sp => sp.GetRequiredService<RfDetrDetector>());
        // Checked by implementation type because AddHostedService would otherwise add a second
        // startup on a repeat call.
        if (loadOnStart &&
            !services.Any(static d =>
                d.ServiceType == typeof(IHostedService) && d.ImplementationType == typeof(DetectorStartup)))
            services.AddHostedService<DetectorStartup>();

        return services;
    }

    /// <summary>Starts the detector with the host and stops it with it.</summary>
    internal sealed class DetectorStartup(IObjectDetector detector) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken)
        {
            (detector as RfDetrDetector)?.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            (detector as RfDetrDetector)?.Stop();
            return Task.CompletedTask;
        }
    }
}
