/*
 * A value and label from a workflow data source, optionally under a parent value.
 */
namespace Zenvavel.Framework.Core.Workflows;

public sealed record WorkflowDataItem(string Value, string Label, string? ParentValue = null);
