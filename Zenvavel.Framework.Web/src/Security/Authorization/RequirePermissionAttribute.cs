using Microsoft.AspNetCore.Authorization;

namespace Zenvavel.Framework.Web.Security.Authorization;

/// <summary>
///     Requires the current user to hold the named permission. Multiple attributes combine as
///     AND; the set is evaluated again on every request.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequirePermissionAttribute : AuthorizeAttribute
{
    /// <summary>Policy-name prefix routed to <see cref="PermissionPolicyProvider"/>.</summary>
    public const string PolicyPrefix = "zenvavel.perm:";

    public RequirePermissionAttribute(string permission)
    {
        // An empty name would produce the bare prefix as the policy name.
        ArgumentException.ThrowIfNullOrEmpty(permission);

        Permission = permission;
        // Setting Policy routes the check to PermissionPolicyProvider by its prefix.
        Policy = PolicyPrefix + permission;
    }

    /// <summary>The required permission name, for example <c>pages.create</c>.</summary>
    public string Permission { get; }
}
