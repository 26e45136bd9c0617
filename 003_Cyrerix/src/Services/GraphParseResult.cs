using Cyrerix.Models;

namespace Cyrerix.Services;

/// <summary>
/// The rule tree read back from a canvas, with every problem found on the way. The tree parts are
/// only meant to be used when <see cref="IsValid"/>.
/// </summary>
public sealed record GraphParseResult(
    ConditionNode? Condition,
    List<RuleActionItem> ThenActions,
    List<RuleActionItem>? ElseActions,
    TriggerScope? Scope,
    IReadOnlyList<GraphIssue> Issues)
{
    public IEnumerable<GraphIssue> Errors => Issues.Where(i => i.IsError);

    /// <summary>Warnings alone leave the result valid.</summary>
    public bool IsValid => !Issues.Any(i => i.IsError);
}
