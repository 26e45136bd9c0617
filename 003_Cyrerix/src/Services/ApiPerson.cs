/*
 * Immutable records for people data: a full person, a list wrapper, and the request and response
 * shapes for ensuring a batch of people.
 */
namespace Cyrerix.Services;

/// <summary>
/// Created is optional and stays null unless a value is passed.
/// </summary>
public sealed record ApiPerson(
    int Id,
    string Name,
    string Description,
    bool PulseEnabled,
    string Status,
    DateTime LastSeen,
    Guid Token,
    bool? Created = null);

public sealed record ApiPersonList(
    IReadOnlyList<ApiPerson> People);

public sealed record EnsurePeopleRequest(
    IReadOnlyList<EnsurePersonRequest> People);

/// <summary>
/// Only Name is required; Description and PulseEnabled may be null.
/// </summary>
public sealed record EnsurePersonRequest(
    string Name,
    string? Description,
    bool? PulseEnabled);

public sealed record EnsurePeopleResponse(
    int Created,
    IReadOnlyList<ApiPerson> People);
