/*
 * Immutable record carrying a site's id, name, a created flag and its sensors.
 */
namespace Cyrerix.Services;

public sealed record EnsureSiteResponse(
    int Id,
    string Name,
    bool Created,
    IReadOnlyList<ApiSensor> Sensors);
