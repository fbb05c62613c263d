using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Admin;

/// <summary>Registers the permissions owned by the Admin feature.</summary>
internal sealed class AdminPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// This permission string is also used by the dashboard route attribute and by the menu entry;
    /// renaming it means changing all three.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new(
            "admin.dashboard.access",
            "Access the admin dashboard",
            "Administration"),
    ];
}
