using System.Linq;

using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// One compile diagnostic in transport shape.
/// </summary>
/// <param name="Severity">The diagnostic's <see cref="WorkflowDiagnosticSeverity"/> in lowercase form (`"error"` / `"warning"`).</param>
/// <param name="Code">The diagnostic code.</param>
/// <param name="Message">A human-readable message.</param>
/// <param name="NodeId">The offending node's id — null on a graph-level diagnostic.</param>
/// <param name="Port">The offending input/output name on a node — null when the whole node is the subject.</param>
public sealed record WorkflowDiagnosticDto(string Severity, string Code, string Message, string? NodeId, string? Port);

/// <summary>
/// One resolved port in transport shape.
/// </summary>
/// <param name="Name">The raw port name — what a graph edge's endpoint names.</param>
/// <param name="Label">The port's display name.</param>
/// <param name="Description">The port's description.</param>
public sealed record WorkflowResolvedPortDto(string Name, string Label, string Description);

/// <summary>
/// One node's resolved port set, emitted for every node in the compiled workflow, in the
/// compiler's node order.
/// </summary>
public sealed record WorkflowResolvedNodePortsDto(string NodeId, IReadOnlyList<WorkflowResolvedPortDto> Ports);

/// <summary>
/// The compile endpoint's full answer: whether the workflow can run, the error and warning
/// counts, every diagnostic, and every node's resolved ports.
/// </summary>
/// <param name="Errors">The count of `"error"` entries in `Diagnostics`.</param>
/// <param name="Warnings">The count of `"warning"` entries in `Diagnostics`.</param>
/// <param name="ResolvedPorts">One entry per compiled node, in the same order.</param>
public sealed record WorkflowValidationResponse(
    bool CanRun,
    int Errors,
    int Warnings,
    IReadOnlyList<WorkflowDiagnosticDto> Diagnostics,
    IReadOnlyList<WorkflowResolvedNodePortsDto> ResolvedPorts)
{
    /// <summary>
    /// Translates the framework's <see cref="CompiledWorkflow"/> into this transport shape — each
    /// <see cref="WorkflowDiagnostic"/>'s <see cref="WorkflowDiagnosticSeverity"/> to its lowercase
    /// form, `Errors`/`Warnings` counted from the compiled diagnostics.
    /// </summary>
    public static WorkflowValidationResponse From(CompiledWorkflow compiled)
    {
        // Reject a null compile result up front, before any diagnostics or nodes are read.
        ArgumentNullException.ThrowIfNull(compiled);
        var canRun = compiled.CanRun;
        // Errors and Warnings are counted from the same diagnostics list that is mapped below, so
        // each always equals the number of matching entries in Diagnostics.
        var errors = compiled.Diagnostics.Count(d => d.Severity == WorkflowDiagnosticSeverity.Error);
        var warnings = compiled.Diagnostics.Count(d => d.Severity == WorkflowDiagnosticSeverity.Warning);
        // Materialize the diagnostics once, so the response holds a fixed list and doesn't re-run
        // the projection each time it is read.
        IReadOnlyList<WorkflowDiagnosticDto> diagnostics =
        [
            .. compiled.Diagnostics.Select(d => new WorkflowDiagnosticDto(
                d.Severity.ToString().ToLowerInvariant(),
                d.Code,
                d.Message,
                d.NodeId,
                d.Port)),
        ];
        // One entry per compiled node in the compiler's order, including nodes that have no ports,
        // which get an empty Ports list.
        IReadOnlyList<WorkflowResolvedNodePortsDto> resolvedPorts =
        [
            .. compiled.Nodes.Select(node =>
            {
                var nodeId = node.Id;
                // Port Name stays raw because graph edge endpoints refer to it; DisplayName
                // travels as Label for the UI.
                IReadOnlyList<WorkflowResolvedPortDto> ports =
                [
                    .. node.Ports.Select(port => new WorkflowResolvedPortDto(
                        port.Name,
                        port.DisplayName,
                        port.Description)),
                ];
                return new WorkflowResolvedNodePortsDto(nodeId, ports);
            }),
        ];
        // CanRun is taken from the compiler as is, not derived from the error count here.
        return new(canRun, errors, warnings, diagnostics, resolvedPorts);
    }
}
