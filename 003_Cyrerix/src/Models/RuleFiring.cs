/*
 * Stores one rule firing per row: rule, tenant, time, optional incident, a notified flag, a scope
 * key, and IsThen, which defaults to true.
 */
namespace Cyrerix.Models;

/// <summary>One firing of a rule.</summary>
public class RuleFiring
{
    public int Id { get; set; }
    public int RuleId { get; set; }
    public int TenantId { get; set; }
    public DateTime FiredAt { get; set; }
    public int? IncidentId { get; set; }
    public bool Notified { get; set; }
    public string ScopeKey { get; set; } = string.Empty;
    public bool IsThen { get; set; } = true;
}
