namespace Cyrerix.Services.Detection;

/// <summary>A detection that passed a camera's filter, with the names of its regions it falls in (empty when the camera has none).</summary>
public sealed record FilteredDetection(Detection Detection, IReadOnlyList<string> Regions);
