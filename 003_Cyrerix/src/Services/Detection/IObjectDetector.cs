using System.Threading;
using System.Threading.Tasks;

namespace Cyrerix.Services.Detection;

public interface IObjectDetector
{
    bool IsAvailable { get; }

    DetectorStatus Status { get; }

    string ModelId { get; }

    /// <summary>Classes the configured model can return, e.g. "person", "cat", "dog", "car".</summary>
    IReadOnlyList<string> Classes { get; }

    /// <summary>Runs inference on one JPEG.</summary>
    Task<DetectionFrame> DetectAsync(ReadOnlyMemory<byte> jpeg, CancellationToken ct = default);
}
