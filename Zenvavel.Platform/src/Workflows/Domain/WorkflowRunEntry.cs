/*
 * One timestamped log line of a run, optionally tied to a node and carrying elapsed milliseconds;
 * indexed by run and OccurredOnUtc.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Workflows.Domain;

public sealed class WorkflowRunEntry : Entity, ISiteScoped
{
    public Guid WorkflowRunId { get; set; }

    public string? NodeId { get; set; }

    public required string Code { get; set; }

    public required string Message { get; set; }

    public DateTimeOffset OccurredOnUtc { get; set; }

    public int? ElapsedMilliseconds { get; set; }
}
