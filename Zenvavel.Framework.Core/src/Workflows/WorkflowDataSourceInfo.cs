/*
 * A data source's key, names and hierarchy flag, without the source itself.
 */
namespace Zenvavel.Framework.Core.Workflows;

public sealed record WorkflowDataSourceInfo(string Key, string DisplayName, string Description, bool IsHierarchical);
