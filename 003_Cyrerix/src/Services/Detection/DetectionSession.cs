using Microsoft.ML.OnnxRuntime;

namespace Cyrerix.Services.Detection;

/// <summary>A loaded inference session and how it was set up.</summary>
public sealed record DetectionSession(
    InferenceSession Session,
    string Provider,
    string? FallbackReason,
    string NativeVersion,
    int IntraOpThreads);
