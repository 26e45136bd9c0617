/*
 * Tenant roles: Owner (0), Admin (1) and Viewer (2).
 */
namespace Cyrerix.Models;

public enum TenantRole
{
    Owner = 0,
    Admin = 1,
    Viewer = 2,
}
