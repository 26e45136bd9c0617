using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Updater;

/// <summary>The operator's request, dropped into the update directory by the /Updates page and picked
/// up on the host's next round.</summary>
public sealed record UpdateRequest(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("requestedBy")] string RequestedBy,
    [property: JsonPropertyName("atUtc")] DateTime AtUtc)
{
    /// <summary>The actions a request may carry.</summary>
    public static readonly IReadOnlyList<string> Actions = ["check", "approve", "skip", "unskip", "retry"];

    /// <summary>The request file is size-capped and parsed strictly, never a bare Deserialize on
    /// arbitrary bytes. <paramref name="json"/> should already be bounded by
    /// <see cref="SafeFiles.ReadSmall"/>; anything malformed, oversized, carrying unknown members, or
    /// out of range is refused (null).</summary>
    public const int MaxBytes = 4096;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; a depth of 4 is well above what this
    /// flat record needs.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,   // unknown members = refused, not ignored — the strict contract
        MaxDepth = 4,
    };

    public static UpdateRequest? Parse(ReadOnlySpan<byte> json)
    {
        // The size cap is checked first, so even a reader that did not bound the bytes cannot make
        // the parser walk more than 4096 of them.
        if (json.Length > MaxBytes) return null;                        // oversized input refused before any decode
        UpdateRequest? request;
        // Malformed JSON, unknown members and excess depth all surface as JsonException and become
        // null instead of a crash.
        try { request = JsonSerializer.Deserialize<UpdateRequest>(json, Strict); }
        catch (JsonException) { return null; }
        // Actions match ordinally and case-sensitively, so "Approve" is refused.
        if (request?.Action is null || !Actions.Contains(request.Action, StringComparer.Ordinal)) return null;
        // A version is required only for the actions that name one; any version given must be a valid, bounded SemVer.
        if (request.Version is null
                ? request.Action is "approve" or "skip" or "retry"
                : request.Version.Length > 64 || !SemVersion.TryParse(request.Version, out _)) return null;
        // Strip control characters before the UI/history sees them — the history renders
        // with Razor so markup is escaped, but the ledger file itself must hold no NULs or
        // terminal escapes; cap the field like the labels downstream.
        var by = request.RequestedBy is null ? null
            : new string(request.RequestedBy.Where(c => !char.IsControl(c)).Take(128).ToArray());
        // With control characters removed and the length capped at 128, a 200-character name keeps
        // only its first 128 printable characters.
        return request with { RequestedBy = by };
    }
}
