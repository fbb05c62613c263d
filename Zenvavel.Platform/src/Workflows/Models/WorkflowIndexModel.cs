using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// View model for the workflow list page: every known definition line with its
/// latest version/status and whether the registered builders cover it.
/// </summary>
public sealed class WorkflowIndexModel
{
    /// <summary>The definition lines, newest version first within each kind.</summary>
    public IReadOnlyList<WorkflowListItem> Items { get; init; } = [];

    /// <summary>
    /// The selectable workflow kinds (built-ins plus the registered custom builders),
    /// used to render the "create a new definition" picker.
    /// </summary>
    public IReadOnlyList<WorkflowKindOption> Kinds { get; set; } = [];

    /// <summary>
    /// False unless set at construction; managing and publishing are gated by separate flags, and
    /// neither implies the other.
    /// </summary>
    public bool CanManage { get; set; }

    public bool CanPublish { get; set; }
}
