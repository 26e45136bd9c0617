using System.Globalization;
using System.Security.Claims;

namespace Cyrerix.Services;

/// <summary>
/// The API key behind a request: its tenant, key row id, display id and name,
/// read from the claims of the key's principal.
/// </summary>
public sealed record ApiCaller(int TenantId, int KeyRowId, string KeyDisplay, string KeyName)
{
    public static ApiCaller From(ClaimsPrincipal user)
    {
        // Missing claims fail loudly rather than yielding a caller with empty ids; the principal
        // is expected to come from API key authentication, which always sets all four.
        static string Get(ClaimsPrincipal u, string type)
            => u.FindFirst(type)?.Value
               ?? throw new InvalidOperationException($"API key principal lacks the '{type}' claim.");

        // Ids parse with the invariant culture so claim text reads the same under any server
        // locale; a non-numeric id throws FormatException.
        return new ApiCaller(
            int.Parse(Get(user, "tenant_id"), CultureInfo.InvariantCulture),
            int.Parse(Get(user, "api_key_id"), CultureInfo.InvariantCulture),
            Get(user, "api_key_kid"),
            Get(user, "api_key_name"));
    }
}

// Envelopes

public sealed record ApiError(string Error, IReadOnlyList<ApiErrorDetail>? Details = null);

/// <summary>Result of an ensure; <c>Result</c> XOR <c>Conflict</c>.</summary>
public sealed record EnsureOutcome(EnsureSiteResponse? Result, ApiError? Conflict);
