/*
 * Declares the single permission that gates the update admin page.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.SystemUpdate;

/// <summary>Access to updates and site restarts.</summary>
internal sealed class SystemUpdatePermissionProvider : IPermissionProvider
{
    /// <summary>
    /// The same key the admin menu entry requires.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("admin.system.update", "Manage system updates", "System", null),
    ];
}
