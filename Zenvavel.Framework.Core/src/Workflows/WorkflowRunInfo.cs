namespace Zenvavel.Framework.Core.Workflows;

/// <summary>The run a step belongs to. IdempotencyKey is the same each time this step is retried.</summary>
public sealed record WorkflowRunInfo(Guid InstanceId, string IdempotencyKey, string? IpAddress, string? Culture);
