using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>One published release — everything an installation needs to upgrade to it safely. The publisher signs the manifest's exact bytes, so nothing here may
/// be reordered or re-serialized after signing; <see cref="ManifestVerifier"/> verifies what it read off the wire.</summary>
public sealed record ReleaseManifest(
    [property: JsonPropertyName("channel")]         string Channel,
    [property: JsonPropertyName("version")]         string Version,
    [property: JsonPropertyName("published")]       DateTimeOffset Published,
    // Replay window. A clock-skewed client may reject a fresh manifest as expired; that errs safe — a manifest
    // that downloaded but will not apply is recoverable, one that replays an old (buggy-but-signed) release is not.
    [property: JsonPropertyName("expires")]         DateTimeOffset Expires,
    // Lowest SemVer an installation must already be on to upgrade DIRECTLY.
    [property: JsonPropertyName("minUpgradeFrom")]  string MinUpgradeFrom,
    /// <summary>The database schema level this release operates.</summary>
    [property: JsonPropertyName("schemaLevel")]     int SchemaLevel,
    /// <summary>The lowest binary level this release works with.</summary>
    [property: JsonPropertyName("minBinaryLevel")]  int MinBinaryLevel,
    /// <summary>The exchange protocol version this release speaks.</summary>
    [property: JsonPropertyName("edgeProtocol")]    int EdgeProtocol,
    /// <summary>The lowest exchange protocol version this release can still speak.</summary>
    [property: JsonPropertyName("minEdgeProtocol")]               int MinEdgeProtocol,
    /// <summary>The database migration this release carries.</summary>
    [property: JsonPropertyName("migration")]       ReleaseMigration Migration,
    [property: JsonPropertyName("yanked")]          bool Yanked,
    /// <summary>Human-readable notes — untrusted display text, never parsed as a command or path.</summary>
    [property: JsonPropertyName("notes")]           string? Notes,
    // The archive for each RID (e.g. "osx-arm64").
    [property: JsonPropertyName("artifacts")]       Dictionary<string, ReleaseArtifact> Artifacts)
{
    /// <summary>
    /// Web defaults make property names case-insensitive and camelCase; the explicit
    /// JsonPropertyName attributes fix the wire names regardless, and the verifier deserializes
    /// with these same options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Parsed form of <see cref="Version"/>. Throws if the manifest is malformed, which can't happen past <see cref="ManifestVerifier"/>.</summary>
    public SemVersion SemVersion => SemVersion.Parse(Version);
}
