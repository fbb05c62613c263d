/*
 * Records a compile problem with its severity, code, message and optional node and port;
 * CompiledWorkflow.CanRun refuses any graph that holds an Error-severity diagnostic.
 */
namespace Zenvavel.Framework.Core.Workflows;

public enum WorkflowDiagnosticSeverity
{
    /// <summary>
    /// Only Error blocks a run; graphs with nothing but Warning diagnostics still pass CanRun.
    /// </summary>
    Error,
    Warning,
}

/// <summary>A problem found while compiling a graph; any error stops the graph from running.</summary>
public sealed record WorkflowDiagnostic(
    WorkflowDiagnosticSeverity Severity,
    string Code,
    string Message,
    string? NodeId = null,
    string? Port = null)
{
    public static WorkflowDiagnostic Error(string code, string message, string? nodeId = null, string? port = null) =>
        new(WorkflowDiagnosticSeverity.Error, code, message, nodeId, port);

    public static WorkflowDiagnostic Warning(string code, string message, string? nodeId = null, string? port = null) =>
        new(WorkflowDiagnosticSeverity.Warning, code, message, nodeId, port);
}
