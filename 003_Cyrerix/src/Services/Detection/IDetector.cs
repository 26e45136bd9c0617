namespace Cyrerix.Services.Detection;

// One detected object: class label, class id, score and the box corners.
public sealed record Detection(string Label, int ClassId, float Score, float X1, float Y1, float X2, float Y2)
{
    // Foot point: horizontal centre of the box at its bottom edge.
    public (float X, float Y) Foot => ((X1+X2)/2f, Y2);
}

// One inference run.
public sealed record DetectionFrame(int Width, int Height, IReadOnlyList<Detection> Items, string ModelId, double InferenceMs);

// Loaded model telemetry: which model and provider are in use, the load error or fallback reason, and timing figures.
public sealed record DetectorStatus(bool Loaded, string? ModelId, string? Provider, string? Error, string? FallbackReason, double AverageMs, double P95Ms)
{
    /// <summary>
    /// Shared instance for the unloaded state: nothing loaded, no model, provider or error, and
    /// zero timings.
    /// </summary>
    public static readonly DetectorStatus NotLoaded = new(false, null, null, null, null, 0, 0);
}

// Stub used when no model is loaded. IsAvailable is false so callers skip inference; DetectAsync throws.
public sealed class NullObjectDetector : IObjectDetector
{
    /// <summary>
    /// Always false, so a caller that checks first never reaches the throwing DetectAsync.
    /// </summary>
    public bool IsAvailable => false;
    public DetectorStatus Status => DetectorStatus.NotLoaded;
    /// <summary>
    /// Empty rather than null, so string handling of the model ID still works without a model.
    /// </summary>
    public string ModelId => "";
    public IReadOnlyList<string> Classes => Array.Empty<string>();
    /// <summary>
    /// Throws at the call itself, not through a faulted task, so awaiting code sees the exception
    /// straight away.
    /// </summary>
    public Task<DetectionFrame> DetectAsync(ReadOnlyMemory<byte> jpeg,
                                             CancellationToken ct = default)
        => throw new InvalidOperationException("No detection model is loaded.");
}

// Detection result an edge client attaches to a pushed image when it has run inference locally.
public sealed record EdgeDetectionHeader(
    int AgeMs,
    string ModelId,
    IReadOnlyList<Detection> Items);
