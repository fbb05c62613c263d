namespace Zenvavel.Framework.Core.Workflows;

/// <summary>An effect recorded with the run's state and carried out afterwards, at most once per key.</summary>
public sealed record WorkflowDeferredEffect(string Kind, string PayloadJson, string IdempotencyKey);
