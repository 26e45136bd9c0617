using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>The update directory's contract. The updater publishes its status there; the viewer's
/// /Updates page reads it and writes the operator's request file there.</summary>
public sealed class UpdateFiles
{
    /// <summary>Indented JSON with enums written as strings.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A cap of 1 MiB bounds the status read, since the history ledger can make it much larger than
    /// a request.
    /// </summary>
    private const int MaxStatusBytes = 1 << 20;

    private readonly string dataDir;
    /// <summary>Where the mutable state (downloads, preflight, replay) lives. Null means the update
    /// directory of the data directory.</summary>
    private readonly string? stateDir;
    /// <param name="dataDir">The data directory root.</param>
    /// <param name="stateDir">State root for mutable children; null = same as the update directory of <paramref name="dataDir"/>.</param>
    public UpdateFiles(string dataDir, string? stateDir = null)
    {
        this.dataDir = dataDir;
        this.stateDir = stateDir;
    }

    public string Dir => Path.Combine(dataDir, "update");

    public string StatusFile => Path.Combine(Dir, "status.json");
    public string RequestFile => Path.Combine(Dir, "request.json");
    public string InstalledManifest => Path.Combine(Dir, "installed", "manifest.json");
    public string InstalledSignature => InstalledManifest + ".sig";

    /// <summary>External offer watch folder.</summary>
    public string Inbox => Path.Combine(Dir, "inbox");

    /// <summary>Mutable updater-owned state root.</summary>
    public string StateDir => stateDir ?? Dir;

    /// <summary>Staged, verified release assets.</summary>
    public string Downloads => Path.Combine(StateDir, "downloads");

    /// <summary>Installed-release validation workspace.</summary>
    public string PreflightScratch => Path.Combine(StateDir, "preflight");

    /// <summary>Optional replay file in the mutable update state.</summary>
    public string ReplayFile => Path.Combine(StateDir, "replay.json");

    /// <summary>Edge page cache inside the update directory.</summary>
    public string EdgeCache => Path.Combine(Dir, "edge-cache");

    public UpdateStatus? ReadStatus()
    {
        // Refuse a linked update directory first, then read the bytes through one opened,
        // size-capped handle (ReadSmall) so nothing is re-resolved between check and read.
        byte[] bytes;
        // The null-forgiving operator only quiets the compiler; a missing, oversized or linked
        // file still yields null here, and the viewer then treats it as no status.
        if (SafeFiles.IsLink(Dir) || (bytes = SafeFiles.ReadSmall(StatusFile, MaxStatusBytes)!) is null) return null;
        try { return JsonSerializer.Deserialize<UpdateStatus>(bytes, Json); }
        catch (JsonException) { return null; }   // a half-written file between our reads — next tick
    }

    public void WriteStatus(UpdateStatus status) => WriteAtomic(StatusFile, status);

    /// <summary>The operator's pending request, size-capped and strictly validated — a malformed
    /// file is null (treated as none), never a parse crash.</summary>
    public UpdateRequest? ReadRequest()
    {
        // Same guard as ReadStatus: link test first, then one size-capped read.
        byte[] bytes;
        // The cap here is UpdateRequest.MaxBytes, so the bytes Parse receives already meet its own
        // limit.
        if (SafeFiles.IsLink(Dir) || (bytes = SafeFiles.ReadSmall(RequestFile, UpdateRequest.MaxBytes)!) is null) return null;
        return UpdateRequest.Parse(bytes);
    }
    /// <summary>Discovery only; no content is trusted before the checks in <see cref="ReadRequest"/>.</summary>
    public bool RequestPending => !SafeFiles.IsLink(Dir) && (File.Exists(RequestFile) || SafeFiles.IsLink(RequestFile));
    public void WriteRequest(UpdateRequest request) => WriteAtomic(RequestFile, request);
    public void DeleteRequest()
    {
        // A linked update directory would otherwise aim this delete elsewhere.
        if (SafeFiles.IsLink(Dir)) return;
        // Deleting a file that does not exist does not throw, so clearing an already-consumed
        // request costs nothing.
        try { File.Delete(RequestFile); }
        catch (IOException) { }                           // leave it — it will be overwritten by a later atomic write
        catch (UnauthorizedAccessException) { }            // leave it — same, never rethrow into engine threads
    }

    /// <summary>The installed release's manifest and its signature, or null when either is missing.</summary>
    public (byte[] Manifest, byte[] Signature)? ReadInstalledManifest() =>
        File.Exists(InstalledManifest) && File.Exists(InstalledSignature)
            ? (File.ReadAllBytes(InstalledManifest), File.ReadAllBytes(InstalledSignature))
            : null;
    public void WriteInstalledManifest(byte[] manifest, byte[] signature)
    {
        // The installed folder is nested one level deeper than Dir, so it is created here rather
        // than by the shared WriteAtomic helper.
        SafeFiles.EnsureDirectory(dataDir, Path.GetDirectoryName(InstalledManifest)!);
        SafeFiles.WriteAtomic(InstalledManifest, manifest);
        // The manifest is written before its signature, so a reader can briefly see a new manifest
        // alongside the old signature; each file is atomic, but the pair is not.
        SafeFiles.WriteAtomic(InstalledSignature, signature);
    }

    /// <summary>Atomic publish shared by every updater-owned control file, so a reader never sees a
    /// torn document.</summary>
    private void WriteAtomic<T>(string file, T value)
    {
        SafeFiles.EnsureDirectory(dataDir, Dir);
        // Writes use the same options as reads, so enum states round-trip as strings.
        SafeFiles.WriteAtomic(file, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }
}
