/*
 * Runs an executable with --version-json and parses its answer into an Info record. It returns
 * null for a missing file, a non-zero exit, output with no JSON line, or a JSON, Win32 or IO
 * exception. SchemaLevelAsync narrows that result to the schema level.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>Reads <c>Cyrerix --version-json</c> from an executable.</summary>
public static class BinaryInfo
{
    public sealed record Info(string Version, int SchemaLevel, int MinBinaryLevel, int EdgeProtocol);

    public static async Task<Info?> ReadAsync(string executable, CancellationToken ct)
    {
        if (!File.Exists(executable)) return null;
        try
        {
            (int code, string output) = await ServiceManagers.RunAsync(executable, ct, "--version-json");
            if (code != 0) return null;
            // Only the last line that starts with '{' after leading whitespace is parsed, so log
            // lines printed before the JSON are skipped.
            string? last = output.Split('\n').LastOrDefault(l => l.TrimStart().StartsWith('{'));
            return last is null ? null : JsonSerializer.Deserialize<Info>(last, ReleaseManifest.Json);
        }
        catch (Exception ex) when (ex is JsonException or System.ComponentModel.Win32Exception or IOException) { return null; }
    }

    /// <summary>Schema level read from an executable; <c>null</c> when the process cannot say.</summary>
    public static async Task<int?> SchemaLevelAsync(string executable, CancellationToken ct) =>
        (await ReadAsync(executable, ct))?.SchemaLevel;
}
