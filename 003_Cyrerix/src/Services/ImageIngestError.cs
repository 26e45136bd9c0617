namespace Cyrerix.Services;

/// <summary>
/// Image ingest errors: NotVisualSensor, TooLarge or InvalidImage.
/// </summary>
public enum ImageIngestError
{
    NotVisualSensor = 0,
    TooLarge = 1,
    InvalidImage = 2,
}
