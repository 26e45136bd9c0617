/*
 * Immutable record pairing a panel zone's number with its name.
 */
namespace Cyrerix.Services;

public sealed record ApiPanelZone(int Number, string Name);
