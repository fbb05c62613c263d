namespace Zenvavel.Framework.Core.Workflows;

/// <summary>An outcome a run of a kind can end with, e.g. <c>registered</c>.</summary>
public sealed record WorkflowOutcomeDescriptor(string Name, string DisplayName, string? Description = null);
