namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>Invalidation tags for the active definition cache.</summary>
public static class WorkflowCacheTags
{
    /// <summary>Emitted by every definition scope ceremony in this package.</summary>
    public const string ActiveDefinitions = "zenvavel-workflow-active";
}
