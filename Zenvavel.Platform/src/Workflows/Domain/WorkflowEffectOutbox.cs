/*
 * Outbox row for one effect of a workflow run, saved with the run and keyed by a unique
 * IdempotencyKey. Status and AvailableOnUtc are indexed together, and the nullable delivery lease
 * id and expiry pair has its own expiry index.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Workflows.Domain;

public sealed class WorkflowEffectOutbox : Entity, ISiteScoped
{
    public Guid WorkflowRunId { get; set; }

    public required string IdempotencyKey { get; set; }

    public required string Kind { get; set; }

    public required string ProtectedPayload { get; set; }

    public WorkflowEffectOutboxStatus Status { get; set; }

    public int AttemptCount { get; set; }

    public DateTimeOffset AvailableOnUtc { get; set; }

    public Guid? DeliveryLeaseId { get; set; }

    public DateTimeOffset? DeliveryLeaseExpiresOnUtc { get; set; }

    public string? LastError { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public DateTimeOffset? CompletedOnUtc { get; set; }

    public byte[]? RowVersion { get; set; }
}
