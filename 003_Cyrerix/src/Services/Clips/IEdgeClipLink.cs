using Cyrerix.Edge;

namespace Cyrerix.Services.Clips;

/// <summary>
/// Contract for probing an edge device token and sending it a clip command.
/// </summary>
public interface IEdgeClipLink
{
    EdgeClipProbe Probe(Guid token);

    Task<bool> SendClipAsync(Guid token, EdgeClipCommand command, CancellationToken ct = default);
}
