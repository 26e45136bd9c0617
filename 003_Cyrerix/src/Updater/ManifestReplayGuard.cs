using System.Text.Json;

namespace Cyrerix.Updater;

/// <summary>
/// The ratchet across fetches: per channel, the newest release a verified manifest has shown, kept in
/// the replay file. A source that must not step back is refused a manifest older than that, or an
/// older signing of the same release (which could, say, hide that it has since been yanked).
/// </summary>
public sealed class ManifestReplayGuard
{
    /// <summary>Caps the read: the file holds one small entry per channel.</summary>
    private const int MaxBytes = 64 * 1024;

    private readonly string _file;

    public ManifestReplayGuard(string file)
    {
        _file = file;
    }

    private sealed record Seen(string Version, DateTimeOffset Published);

    /// <summary>
    /// Refuses, when <paramref name="enforceNewest"/>, a manifest behind the newest one seen on its
    /// channel; a manifest ahead of it becomes the newest seen.
    /// </summary>
    public void Check(ReleaseManifest manifest, bool enforceNewest)
    {
        var channel = manifest.Channel?.Trim().ToLowerInvariant() ?? "";
        var all = Read();
        var offered = manifest.SemVersion;
        if (all.TryGetValue(channel, out var seen) && SemVersion.TryParse(seen.Version, out var newest))
        {
            var order = offered.CompareTo(newest);
            var behind = order < 0 || (order == 0 && manifest.Published < seen.Published);
            if (behind && enforceNewest)
                throw new UpdateException($"The manifest for {manifest.Version} (published {manifest.Published:u}) is older than "
                    + $"{seen.Version} (published {seen.Published:u}) already seen on this channel; refusing a possible replay.");
            if (behind || (order == 0 && manifest.Published == seen.Published)) return;
        }
        all[channel] = new Seen(manifest.Version, manifest.Published);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        SafeFiles.WriteAtomic(_file, JsonSerializer.SerializeToUtf8Bytes(all, ReleaseManifest.Json));
    }

    /// <summary>What was seen so far; a missing or unreadable file starts the ratchet afresh.</summary>
    private Dictionary<string, Seen> Read()
    {
        var bytes = SafeFiles.ReadSmall(_file, MaxBytes);
        if (bytes is null) return new(StringComparer.Ordinal);
        try { return JsonSerializer.Deserialize<Dictionary<string, Seen>>(bytes, ReleaseManifest.Json) ?? new(StringComparer.Ordinal); }
        catch (JsonException) { return new(StringComparer.Ordinal); }
    }
}
