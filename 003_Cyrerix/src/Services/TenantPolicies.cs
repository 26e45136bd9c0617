namespace Cyrerix.Services;

/// <summary>
/// Keeps the tenant editor policy name in one constant so every use shares the same string.
/// </summary>
public static class TenantPolicies
{
    public const string Editor = "TenantEditor";
}
