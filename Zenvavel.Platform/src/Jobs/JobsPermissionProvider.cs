/*
 * Declares the two jobs permissions, view and manage, both in the System group; their keys are the
 * strings JobsController and the jobs menu check.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Jobs;

internal sealed class JobsPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        return new[]
        {
            new PermissionDefinition("admin.jobs.view", "View background jobs", "System"),
            new PermissionDefinition("admin.jobs.manage", "Manage background jobs", "System")
        };
    }
}
