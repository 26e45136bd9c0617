namespace Cyrerix.Edge.Camera;

/// <summary>Tuning for the downscaled preview and thumbnail JPEGs produced from a frame.</summary>
public sealed record SnapshotOptions
{
    /// <summary>Maximum width of the scaled image.</summary>
    public int MaxWidth { get; init; } = 1280;

    /// <summary>Quality setting used when encoding the scaled image.</summary>
    public int JpegQuality { get; init; } = 4;
}
