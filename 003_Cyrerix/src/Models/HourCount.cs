namespace Cyrerix.Models;

/// <summary>A single hour bucket; a heatmap or timeline fills these per day.</summary>
public readonly record struct HourCount(DateTime Hour, int Count, int WithObjects = 0, DetectionGroup? TopGroup = null);
