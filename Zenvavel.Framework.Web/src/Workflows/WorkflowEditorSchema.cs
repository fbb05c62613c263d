using System.Collections.Generic;

namespace Zenvavel.Framework.Web.Workflows;

/// <summary>Value and label pair offered by a workflow editor field.</summary>
public sealed record WorkflowEditorOption(string Value, string Label);

/// <summary>Field metadata for configuring a workflow node in the editor.</summary>
public sealed record WorkflowEditorField(
    string Name,
    string Label,
    string Kind,
    bool Required,
    double? Min,
    double? Max,
    int? MaxLength,
    int? Rows,
    string? Group,
    string? Help,
    IReadOnlyList<WorkflowEditorOption> Options,
    object? DefaultValue);

/// <summary>Port metadata for a workflow node in the editor.</summary>
public sealed record WorkflowEditorPort(string Name, string Label, string? Description);

/// <summary>Client schema for one workflow activity catalog entry.</summary>
public sealed record WorkflowActivitySchema(
    string Name,
    string DisplayName,
    string? Description,
    string? Category,
    string? Icon,
    string? Owner,
    bool IsTrigger,
    bool CanSuspend,
    bool HasSideEffects,
    bool HasDynamicPorts,
    string? RequiredPermission,
    IReadOnlyList<WorkflowEditorPort> Ports,
    IReadOnlyList<WorkflowEditorField> Fields,
    IReadOnlyList<string> Produces);
