using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cyrerix.Updater;

/// <summary>What a verification must enforce. <c>expires</c> bounds how long a fetched manifest stays usable
/// (a CDN or caching proxy can replay one URL forever), the replay guard is the ratchet across fetches, and
/// <see cref="EnforceNewest"/> makes the replay guard refuse to step backwards from the newest release already seen.</summary>
public sealed record ManifestChecks(
    bool EnforceExpiry = true,
    /// <summary>The channel this installation follows. The manifest signature covers the channel, so a valid release of some OTHER channel must be refused.</summary>
    string? Channel = null,
    /// <summary>Cross-fetch replay and downgrade guard.</summary>
    ManifestReplayGuard? Replay = null,
    bool EnforceNewest = false);

/// <summary>The verified pair: the manifest, plus the exact signed bytes to store as the installed manifest, kept verbatim so a rollback can re-run the verification.</summary>
public sealed record VerifiedManifest(ReleaseManifest Manifest, byte[] ManifestBytes, byte[] SignatureBytes);

/// <summary>Verifies a release manifest against trusted public keys, and its artifact against the manifest's SHA-256.
/// ECDSA over the manifest's raw bytes, and the archive hash is what the SIGNED manifest says,
/// not what anything says in the URL.</summary>
public sealed class ManifestVerifier
{
    private readonly IReadOnlyList<ECDsa> _keys;
    private readonly TimeProvider _time;

    /// <summary>
    /// Blank or whitespace PEM strings are skipped, so an empty key list is possible here; Verify
    /// refuses to run rather than accept anything when no key survives.
    /// </summary>
    public ManifestVerifier(IEnumerable<string> publicKeyPems, TimeProvider? time = null)
    {
        _time  = time ?? TimeProvider.System;
        // Each key is imported eagerly, so a malformed PEM throws at construction instead of at
        // the first verification.
        _keys  = publicKeyPems.Where(p => !string.IsNullOrWhiteSpace(p))
                              .Select(p => { var e = ECDsa.Create(); e.ImportFromPem(p.AsSpan()); return e; })
                              .ToList();
    }

    /// <summary>Every <c>update-key-N.pem</c> compiled into this assembly, ordered by resource name for a deterministic key set.</summary>
    public static IReadOnlyList<string> EmbeddedKeys()
    {
        var asm = typeof(ManifestVerifier).Assembly;
        // Ordinal ordering keeps key order independent of culture, so "update-key-10.pem" sorts
        // before "update-key-2.pem".
        return asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("update-key-", StringComparison.Ordinal) && n.EndsWith(".pem", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select(n => { using var s = asm.GetManifestResourceStream(n)!; using var r = new StreamReader(s, Encoding.ASCII); return r.ReadToEnd(); })
            .ToList();
    }

    public int KeyCount => _keys.Count;

    public VerifiedManifest Verify(byte[] manifestBytes, byte[] signatureFileBytes, bool enforceExpiry = true)
        => Verify(manifestBytes, signatureFileBytes, new ManifestChecks(enforceExpiry));

    /// <summary>Verifies with the full set of pins: expiry, the channel this installation follows, the replay guard, and — where the caller
    /// needs it — not stepping back from the newest release already seen.</summary>
    public VerifiedManifest Verify(byte[] manifestBytes, byte[] signatureFileBytes, ManifestChecks checks)
    {
        // With no keys, Any over the key list would simply be false, but this gives a distinct
        // message for a binary built without keys.
        if (_keys.Count == 0)
            throw new UpdateException("No update signing key is built into this binary; manifests cannot be verified.");

        byte[] signature;
        // The signature file is base64 text, so surrounding whitespace or a trailing newline is
        // trimmed before decoding; ASCII decoding turns any non-ASCII byte into '?', which then
        // fails base64.
        try { signature = Convert.FromBase64String(Encoding.ASCII.GetString(signatureFileBytes).Trim()); }
        catch (FormatException) { throw new UpdateException("The manifest signature is not base64."); }
        // The signature is checked over the raw bytes before any JSON parsing, so unsigned input
        // never reaches the deserializer; any one trusted key suffices, which allows keys to
        // overlap during rotation.
        if (!_keys.Any(k => k.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)))
            throw new UpdateException("The manifest signature does not verify against any trusted key.");

        ReleaseManifest manifest;
        // A JSON literal null deserializes to null rather than throwing, hence the explicit
        // empty-manifest error.
        try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes, ReleaseManifest.Json) ?? throw new UpdateException("The manifest is empty."); }
        catch (JsonException e) { throw new UpdateException($"The manifest is not valid JSON: {e.Message}"); }

        // A signed-but-unparseable version could otherwise slip past comparisons that fail open.
        if (!SemVersion.TryParse(manifest.Version, out _))
            throw new UpdateException($"The manifest version '{manifest.Version}' is not a semantic version.");

        // The channel the signature covers must be the one this installation follows — checked BEFORE the replay guard, so a cross-channel manifest
        // never reaches it.
        if (checks.Channel is { } want && !string.Equals(manifest.Channel?.Trim(), want.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new UpdateException($"The manifest for {manifest.Version} is signed for the '{manifest.Channel}' channel, but this installation follows '{want}'.");

        // The replay guard runs before the expiry check, so a rolled-back manifest is reported as
        // a replay even when it has also expired.
        checks.Replay?.Check(manifest, checks.EnforceNewest);

        // A signed-but-expired manifest is a replay waiting to happen (a caching proxy serving an old, buggy release).
        if (checks.EnforceExpiry && manifest.Expires <= _time.GetUtcNow())
            throw new UpdateException($"The manifest for {manifest.Version} expired at {manifest.Expires:u}; refusing a possible replay.");

        // Yanked is checked after the signature, so only the publisher can withdraw a release.
        if (manifest.Yanked)
            throw new UpdateException($"Release {manifest.Version} has been withdrawn (yanked).");

        // An empty artifact map would verify but leave nothing to download for any RID.
        if (manifest.Artifacts is null || manifest.Artifacts.Count == 0)
            throw new UpdateException("The manifest lists no artifacts.");

        // The original signature file bytes are kept, not the decoded signature, so the stored
        // pair can be fed back into Verify unchanged.
        return new VerifiedManifest(manifest, manifestBytes, signatureFileBytes);
    }

    /// <summary>Hashes the downloaded archive against the manifest's size and SHA-256.</summary>
    public static void VerifyArtifact(string file, ReleaseArtifact artifact)
    {
        using var fs = File.OpenRead(file);
        VerifyArtifact(fs, artifact);
    }

    public static void VerifyArtifact(Stream archive, ReleaseArtifact artifact)
    {
        // A size of zero or less skips the length check and leaves only the hash; a mismatched
        // length fails before hashing a possibly large file.
        if (artifact.Size > 0 && archive.Length != artifact.Size)
            throw new UpdateException($"The download is {archive.Length} bytes; the manifest says {artifact.Size}.");

        // The stream is rewound before hashing so a partly read stream still hashes from the first
        // byte, and rewound again so the caller can extract from the start; the stream must
        // support seeking.
        archive.Position = 0;
        var actual = Convert.ToHexString(SHA256.HashData(archive));
        archive.Position = 0;

        // ToHexString yields uppercase, so the comparison ignores case to accept a lowercase
        // digest in the manifest.
        if (!string.Equals(actual, artifact.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException("The downloaded archive's SHA-256 does not match the signed manifest.");
    }
}

/// <summary>A verification failure an update cannot proceed past, and that the caller must not silently continue from.</summary>
public class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}
