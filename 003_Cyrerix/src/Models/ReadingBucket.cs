namespace Cyrerix.Models;

/// <summary>One ten-minute slot of a device's sensor history: the average, maximum, and latest reading.</summary>
public readonly record struct ReadingBucket(DateTime Timestamp, double Average, double Max, int Count, double Last = double.NaN);
