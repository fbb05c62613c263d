using Microsoft.AspNetCore.Authorization;

namespace Zenvavel.Framework.Web.Security.Authorization;

/// <summary>Authorization requirement carrying the permission name required by an action.</summary>
public sealed class PermissionRequirement : IAuthorizationRequirement
{
    public PermissionRequirement(string permission)
    {
        // The value is not validated here; RequirePermissionAttribute rejects null and empty
        // names.
        Permission = permission;
    }

    /// <summary>The permission name the current user must hold.</summary>
    public string Permission { get; }
}
