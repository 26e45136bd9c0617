namespace Cyrerix.Models;

/// <summary>
/// A tenant's rule: condition, optional trigger scope, THEN and ELSE actions, stored as JSON
/// columns.
/// </summary>
public class Rule
{
    public int Id { get; set; }
    public int TenantId { get; set; }
    public Tenant Tenant { get; set; } = null!;
    public string Name { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Optional free-text note.
    /// Null/empty = no description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>When not null, restricts this rule to events from this site only. Null means the rule applies to all sites.</summary>
    public int? SiteId { get; set; }
    /// <summary>
    /// Null means the rule applies to all sites.
    /// </summary>
    public Site? Site { get; set; }

    /// <summary>
    /// "{}" is the match-everything placeholder; HasCondition treats blank and "{}" alike.
    /// </summary>
    public string ConditionJson { get; set; } = "{}";

    /// <summary>
    /// The rule's trigger scope (see TriggerScope), stored as JSON in its own column. Null/empty = no scope, the rule
    /// watches everything.
    /// </summary>
    public string? TriggerJson { get; set; }

    /// <summary>The actions run when the condition matches, a JSON array of actions in order (see RuleActionItem).</summary>
    public string ThenActionsJson { get; set; } = "[]";

    /// <summary>Optional second action set. Null/empty = none.</summary>
    public string? ElseActionsJson { get; set; }

    /// <summary>When set, the associated incident is auto-closed after this many minutes. Null = never auto-closed.</summary>
    public int? AutoResolveAfterMinutes { get; set; }

    /// <summary>When true, the incident closes once its source reports a recovery.</summary>
    public bool ResolveOnRestore { get; set; }

    /// <summary>
    /// Minimum minutes between notifications; null means no limit.
    /// </summary>
    public int? MinNotifyIntervalMinutes { get; set; }
    /// <summary>
    /// How firings are grouped into incidents.
    /// </summary>
    public IncidentGrouping IncidentGrouping { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Incidents this rule has created.</summary>
    public ICollection<Incident> Incidents { get; set; } = [];

    /// <summary>True when this rule has a real condition rather than the empty match-everything placeholder.</summary>
    public bool HasCondition =>
        !string.IsNullOrWhiteSpace(ConditionJson) && ConditionJson.Trim() != "{}";

    /// <summary>The rule's condition, or null when there is none (i.e. matches everything).</summary>
    public ConditionNode? GetCondition() =>
        HasCondition ? System.Text.Json.JsonSerializer.Deserialize<ConditionNode>(ConditionJson, RuleJson.Options) : null;

    /// <summary>Sets the condition; null stores no condition (matches everything).</summary>
    public void SetCondition(ConditionNode? node) =>
        ConditionJson = node is null ? "{}" : System.Text.Json.JsonSerializer.Serialize(node, RuleJson.Options);

    /// <summary>The trigger scope, or null when the rule watches everything.</summary>
    public TriggerScope? GetTriggerScope() =>
        string.IsNullOrWhiteSpace(TriggerJson) || TriggerJson.Trim() == "{}"
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<TriggerScope>(TriggerJson, RuleJson.Options);

    /// <summary>Sets the trigger scope; null or an empty scope stores no TriggerJson at all.</summary>
    public void SetTriggerScope(TriggerScope? scope) =>
        TriggerJson = scope is null || scope.IsEmpty ? null : System.Text.Json.JsonSerializer.Serialize(scope, RuleJson.Options);

    /// <summary>
    /// Blank JSON or a JSON null yields an empty list, never null.
    /// </summary>
    public List<RuleActionItem> GetThenActions() =>
        string.IsNullOrWhiteSpace(ThenActionsJson)
            ? []
            : System.Text.Json.JsonSerializer.Deserialize<List<RuleActionItem>>(ThenActionsJson, RuleJson.Options) ?? [];

    /// <summary>
    /// Always stores a JSON array, "[]" for no actions, unlike ELSE which stores null.
    /// </summary>
    public void SetThenActions(IEnumerable<RuleActionItem> actions) =>
        ThenActionsJson = System.Text.Json.JsonSerializer.Serialize(actions.ToList(), RuleJson.Options);

    /// <summary>The ELSE action set, or null when the rule has none.</summary>
    public List<RuleActionItem>? GetElseActions() =>
        string.IsNullOrWhiteSpace(ElseActionsJson)
            ? null
            : System.Text.Json.JsonSerializer.Deserialize<List<RuleActionItem>>(ElseActionsJson, RuleJson.Options);

    /// <summary>Sets the ELSE action set; null or an empty list stores none at all.</summary>
    public void SetElseActions(IEnumerable<RuleActionItem>? actions)
    {
        // Materialised once so the count check and serialise see the same items.
        var list = actions?.ToList();
        // An empty list stores null, so GetElseActions returns null, not an empty list.
        ElseActionsJson = list is { Count: > 0 } ? System.Text.Json.JsonSerializer.Serialize(list, RuleJson.Options) : null;
    }
}
