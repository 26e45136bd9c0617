namespace Cyrerix.Services.ApiKeys;

/// <summary>
/// The scopes an API key can be granted — the catalogue shown in the UI and enforced at the API boundary.
/// </summary>
/// <remarks>
/// A key's scopes are stored space-separated (the OAuth 2 form). A key with none of these is well-formed
/// but carries no authority and fails every policy.
/// </remarks>
public static class ApiScopes
{
	/// <summary>Read sensor state; list the sensors and recent activity.</summary>
	public const string SitesRead = "sites:read";

	/// <summary>Arm sites and acknowledge alarms. Implies <see cref="SitesRead"/>.</summary>
	public const string SitesWrite = "sites:write";

	/// <summary>Every known scope, in the display order operators expect to see.</summary>
	public static readonly IReadOnlyList<string> All = [SitesRead, SitesWrite];

	/// <summary>Validates and normalises a user-supplied scope string into the stored form.</summary>
	/// <exception cref="ArgumentException">
	/// <paramref name="scopes"/> names a scope the platform does not offer, or grants none at all.
	/// </exception>
	public static string Normalize(IEnumerable<string>? scopes)
	{
		var chosen = new HashSet<string>(StringComparer.Ordinal);
		// A null input is treated as empty and ends in the "at least one scope" error, not a null
		// failure.
		foreach (string? item in scopes ?? [])
		{
			string scope = item?.Trim() ?? string.Empty;
			if (scope.Length == 0)
			{
				continue;
			}

			// The match is exact and case-sensitive, so "Sites:Read" is rejected rather than
			// folded.
			if (!All.Contains(scope))
			{
				throw new ArgumentException($"Unknown scope '{scope}'.", nameof(scopes));
			}

			// Duplicates collapse in the set. Given "sites:write sites:read", the result is
			// "sites:read sites:write".
			chosen.Add(scope);
		}

		if (chosen.Count == 0)
		{
			throw new ArgumentException("Select at least one scope.", nameof(scopes));
		}

		// Store in the catalogue order so the same choice always serialises the same way.
		return string.Join(' ', All.Where(chosen.Contains));
	}

	/// <summary>Splits the stored space-separated form back into individual scopes.</summary>
	public static IReadOnlyList<string> Parse(string? stored) =>
		string.IsNullOrWhiteSpace(stored) ? [] : stored.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
