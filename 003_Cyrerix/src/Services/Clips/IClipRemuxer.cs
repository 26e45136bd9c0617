/*
 * Contract for remuxing an input TS file into an MP4 output file.
 */
namespace Cyrerix.Services.Clips;

public interface IClipRemuxer
{
    Task<RemuxResult> RemuxAsync(string inputTs, string outputMp4, CancellationToken ct = default);
}
