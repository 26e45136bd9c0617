namespace Cyrerix.Updater;

/// <summary>Where a channel's manifest and archives come from. The contract is deliberately narrow: bytes come back, and every claim the bytes make is
/// checked by <see cref="ManifestVerifier"/> before anything is run.</summary>
public interface IReleaseSource
{
    /// <summary>A human-readable name for the source, safe to log (no credentials, no signed URLs).</summary>
    string Describe { get; }

    /// <summary>Whether the manifest's expiry is enforced for this source. On by default.</summary>
    public bool EnforcesExpiry => true;
    /// <summary>Whether the channel check applies for this source. On by default.</summary>
    public bool EnforcesChannel => true;
    /// <summary>Whether the newest-signed-version pin applies for this source. On by default.</summary>
    public bool EnforcesNewest => true;

    /// <summary>The signed manifest bytes and their detached signature. Null when the channel has nothing published —
    /// an up-to-date answer, which an installation must read as such and NOT as a fault.</summary>
    Task<(byte[] Manifest, byte[] Signature)?> GetManifestAsync(CancellationToken ct);

    /// <summary>Streams a release's archive for <paramref name="rid"/> to <paramref name="destFile"/>, creating it.</summary>
    Task DownloadAsync(ReleaseManifest manifest, string rid, string destFile, CancellationToken ct);
}
