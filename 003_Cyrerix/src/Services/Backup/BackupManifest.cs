using System.Security.Cryptography;
using System.Text.Json;

namespace Cyrerix.Services.Backup;

/// <summary>
/// <c>manifest.json</c> of a backup set: which Cyrerix and schema wrote it, and every file with its
/// size and hash. It is written last, so a folder that has one is complete.
/// </summary>
public sealed class BackupManifest
{
    public const string FileName = "manifest.json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string Version { get; init; } = "";
    public int SchemaLevel { get; init; }
    public int MinBinaryLevel { get; init; }
    public DateTime CreatedUtc { get; init; }
    public bool IncludesBlobs { get; init; }

    /// <summary>What <c>PRAGMA quick_check</c> said of the live database; null for a set made from the command line.</summary>
    public string? LiveCheck { get; init; }

    public List<BackupFileEntry> Files { get; init; } = [];

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads the manifest of <paramref name="folder"/>.</summary>
    /// <exception cref="InvalidDataException">It is missing or cannot be read.</exception>
    public static BackupManifest Read(string folder)
    {
        var file = Path.Combine(folder, FileName);
        if (!File.Exists(file))
            throw new InvalidDataException($"{folder} holds no {FileName}.");
        try
        {
            return JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(file), Json)
                ?? throw new InvalidDataException($"{FileName} is empty.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{FileName} cannot be read: {ex.Message}", ex);
        }
    }

    /// <summary>The files of <paramref name="folder"/> that are missing or differ from the manifest; empty when all match.</summary>
    public List<string> Verify(string folder)
    {
        var mismatches = new List<string>();
        foreach (var entry in Files)
        {
            var file = Path.Combine(folder, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file))
                mismatches.Add($"{entry.Path} is missing.");
            else if (new FileInfo(file).Length != entry.Size)
                mismatches.Add($"{entry.Path} has the wrong size.");
            else if (!string.Equals(HashFile(file), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                mismatches.Add($"{entry.Path} does not match its hash.");
        }
        return mismatches;
    }

    /// <summary>SHA-256 of a file, lower-case hex.</summary>
    public static string HashFile(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
