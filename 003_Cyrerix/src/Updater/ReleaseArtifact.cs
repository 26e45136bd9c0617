using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>
/// One downloadable archive of a release.
/// </summary>
public sealed record ReleaseArtifact(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size);
