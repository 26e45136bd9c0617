namespace Cyrerix.Edge.Camera;

/// <summary>
///     Why the camera could not be started on demand. <see cref="Transient" /> means
///     trying again later can succeed.
/// </summary>
public sealed record CameraStartRefusal(string Reason, bool Transient);
