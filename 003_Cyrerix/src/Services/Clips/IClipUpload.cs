namespace Cyrerix.Services.Clips;

/// <summary>
/// One clip upload: its id, partial file path, byte cap and completion call.
/// </summary>
public interface IClipUpload
{
    int ClipId { get; }

    string PartialPath { get; }

    long MaxBytes { get; }

    Task CompleteAsync(ClipUploadEnd end, long bytes, int? leadMs, string reason);
}
