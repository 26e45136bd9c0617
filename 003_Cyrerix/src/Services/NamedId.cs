namespace Cyrerix.Services;

/// <summary>
/// An id paired with the label a reference chip / crumb shows.
/// </summary>
public sealed record NamedId(int Id, string Name);
