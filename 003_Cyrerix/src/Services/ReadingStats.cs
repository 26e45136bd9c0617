namespace Cyrerix.Services;

/// <summary>
/// Display statistics for a range of readings.
/// </summary>
/// <param name="Count">Number of readings folded.</param>
/// <param name="Min">Minimum <c>Value</c> (<see langword="null"/> when <paramref name="Count"/> is 0).</param>
/// <param name="Max">Maximum <c>Value</c> (<see langword="null"/> when empty).</param>
/// <param name="Average">Arithmetic mean (<see langword="null"/> when empty).</param>
/// <param name="P05">5th percentile (<see langword="null"/> when empty).</param>
/// <param name="P95">95th percentile (<see langword="null"/> when empty).</param>
/// <param name="Since"><c>Recorded</c> of the earliest reading in the set.</param>
/// <param name="Sampled">True when the statistics rest on sampled readings.</param>
public sealed record ReadingStats(
    int Count,
    double? Min,
    double? Max,
    double? Average,
    double? P05,
    double? P95,
    DateTime Since,
    bool Sampled);
