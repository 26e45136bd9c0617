namespace Cyrerix.Services;

/// <summary>
/// One problem found reading a canvas. <see cref="NodeId"/> is the Drawflow node it points at, or
/// null for a graph-wide problem; a warning (<see cref="IsError"/> false) does not stop the parse.
/// </summary>
public sealed record GraphIssue(string? NodeId, string Message, bool IsError);
