namespace Cyrerix.Updater;

/// <summary>
/// A release offered by hand: <c>manifest.json</c>, its <c>manifest.json.sig</c> and the archive named
/// as in the manifest's URL, put into the update directory's inbox. For an installation that cannot
/// reach its channel, or a release brought on a stick. An empty inbox offers nothing.
/// </summary>
public sealed class InboxReleaseSource : IReleaseSource
{
    /// <summary>Caps what is read as a manifest or signature.</summary>
    private const int MaxBytes = 1 << 20;

    private readonly string _inbox;
    private readonly string _dataDir;

    public InboxReleaseSource(string inbox, string dataDir)
    {
        _inbox = inbox;
        _dataDir = dataDir;
    }

    public string Describe => "the update inbox";

    /// <summary>A release brought by hand may be older than its manifest's expiry allows.</summary>
    public bool EnforcesExpiry => false;

    /// <summary>The inbox may still hold an older offer while the channel has moved on.</summary>
    public bool EnforcesNewest => false;

    private string ManifestFile => Path.Combine(_inbox, "manifest.json");

    public Task<(byte[] Manifest, byte[] Signature)?> GetManifestAsync(CancellationToken ct)
    {
        // The inbox is made when missing, so an operator finds where to put an offer; a link on
        // the way there is refused.
        SafeFiles.EnsureDirectory(_dataDir, _inbox);
        var manifest = SafeFiles.ReadSmall(ManifestFile, MaxBytes);
        var signature = SafeFiles.ReadSmall(ManifestFile + ".sig", MaxBytes);
        return Task.FromResult(manifest is null || signature is null ? null : ((byte[], byte[])?)(manifest, signature));
    }

    public async Task DownloadAsync(ReleaseManifest manifest, string rid, string destFile, CancellationToken ct)
    {
        if (!manifest.Artifacts.TryGetValue(rid, out var artifact))
            throw new UpdateException($"Release {manifest.Version} has no archive for {rid}.");
        var name = Path.GetFileName(Uri.TryCreate(artifact.Url, UriKind.Absolute, out var uri) ? uri.LocalPath : artifact.Url);
        var source = Path.Combine(_inbox, name);
        SafeFiles.RequireNotLink(source);
        if (!File.Exists(source))
            throw new UpdateException($"The update inbox has the manifest of {manifest.Version} but not its archive {name}.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFile))!);
        await using var from = File.OpenRead(source);
        await using var to = File.Create(destFile);
        await from.CopyToAsync(to, ct);
    }
}
