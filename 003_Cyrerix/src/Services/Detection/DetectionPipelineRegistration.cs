/*
 * Registers the detection pipeline as singletons, a hosted service and a readiness health check,
 * with one DetectionService instance serving all three of its roles.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Cyrerix.Services.Detection;

public static class DetectionPipelineRegistration
{
    public static IServiceCollection AddDetectionPipeline(this IServiceCollection services)
    {
        services.TryAddSingleton<LatestDetectionCache>();
        services.TryAddSingleton<IDetectionStore, DetectionStore>();
        services.TryAddSingleton<IDetectionEventSink, IngestionDetectionEventSink>();
        services.TryAddSingleton<DetectionService>();
        // Resolving through DetectionService keeps the pipeline, the status view and the hosted
        // service on one shared instance and its counters.
        services.TryAddSingleton<IDetectionPipeline>(sp => sp.GetRequiredService<DetectionService>());
        services.TryAddSingleton<IDetectionStatus>(sp => sp.GetRequiredService<DetectionService>());
        services.AddHostedService(sp => sp.GetRequiredService<DetectionService>());

        services.AddHealthChecks().AddCheck<DetectionHealthCheck>("detection", tags: ["ready"]);
        return services;
    }
}
