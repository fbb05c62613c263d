/*
 * Declares the workflow permissions, all in the "Workflows" group. The menu items gate on the view
 * and manage keys below.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Workflows;

/// <summary>Permissions of the workflow feature.</summary>
internal sealed class WorkflowPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        yield return new PermissionDefinition("admin.workflows.view", "View workflows and run history", "Workflows");
        // The settings menu entry requires this key, not the view key.
        yield return new PermissionDefinition("admin.workflows.manage", "Design workflows", "Workflows");
        yield return new PermissionDefinition("admin.workflows.publish", "Publish a workflow to real visitors", "Workflows");
        yield return new PermissionDefinition("admin.workflows.runs", "Inspect and cancel live runs", "Workflows");
    }
}
