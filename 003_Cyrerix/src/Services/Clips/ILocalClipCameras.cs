using Cyrerix.Edge;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Contract for finding the local IClipProvider behind a device token.
/// </summary>
public interface ILocalClipCameras
{
    IClipProvider Find(Guid token);
}
