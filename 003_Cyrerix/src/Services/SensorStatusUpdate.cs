/*
 * Carries a sensor's latest reading, its last-seen time and an optional status change.
 */
using Cyrerix.Models;

namespace Cyrerix.Services;

public sealed record SensorStatusUpdate(double CurrentValue, DateTime LastSeen, SensorStatus? NewStatus);
