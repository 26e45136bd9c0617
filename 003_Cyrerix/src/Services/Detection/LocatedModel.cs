namespace Cyrerix.Services.Detection;

/// <summary>
/// A detection model found on disk: the weights, the sidecar that describes them, and where the
/// model was found (for the log).
/// </summary>
public sealed record LocatedModel(string ModelPath, ModelSidecar Sidecar, string Source);
