/*
 * Immutable records shaping panel data exchanged with an API: panel listings, a batch request that
 * names panels with their zones, and the response or conflict returned for that request.
 */
namespace Cyrerix.Services;

public sealed record ApiPanelList(IReadOnlyList<ApiPanel> Panels);

public sealed record ApiPanel(
    int Id,
    string Name,
    string? Description,
    string AccountCode,
    int? SiteId,
    string? SiteName,
    bool Encrypted,
    IReadOnlyList<ApiPanelZone> Zones,
    bool? Created = null);

public sealed record EnsurePanelsRequest(IReadOnlyList<EnsurePanelRequest> Panels);

public sealed record EnsurePanelRequest(
    string Name,
    string? Description,
    string? SiteName,
    string AccountCode,
    IReadOnlyList<EnsurePanelZoneRequest> Zones);

public sealed record EnsurePanelZoneRequest(int? Number, string Name);

public sealed record EnsurePanelsResponse(int Created, IReadOnlyList<ApiPanel> Panels);

/// <summary>
/// Both members are nullable, so the type alone does not guarantee that either one is present.
/// </summary>
public sealed record EnsurePanelsOutcome(EnsurePanelsResponse? Result, ApiError? Conflict);

public sealed record ApiErrorDetail(string Field, string Message);
