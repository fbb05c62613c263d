/*
 * Declares the identity feature's permission catalog. Each entry pairs a dotted key with a
 * readable description and a category: seven sit under "Identity" and one self-service profile
 * permission sits under the shared panel category.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Identity;

internal sealed class IdentityPermissionProvider : IPermissionProvider
{
    private const string MyPanelCategory = "My panel";

    /// <summary>
    /// A new collection is built on each call. Only the last entry passes a fourth argument, a list
    /// holding "Member".
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("identity.users.view", "View users", "Identity"),
        new("identity.users.manage", "Create, edit, and delete users", "Identity"),
        new("identity.users.two_factor.reset", "Reset another user's authenticator two-factor credential", "Identity"),
        new("identity.roles.view", "View roles", "Identity"),
        new("identity.roles.manage", "Create, edit, delete roles and assign their permissions", "Identity"),
        new("identity.permissions.view", "View the permission catalog", "Identity"),
        new("identity.authentication.manage", "Configure sign-in providers and registration policy", "Identity"),
        new("my.profile.manage", "Edit one's own member profile", MyPanelCategory, ["Member"])
    ];
}
