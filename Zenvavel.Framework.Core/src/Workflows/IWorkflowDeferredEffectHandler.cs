/*
 * Carries out queued workflow effects of one kind and reports success or failure as a Result.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

public interface IWorkflowDeferredEffectHandler
{
    /// <summary>The effect kind handled, e.g. <c>email.send</c>.</summary>
    string Kind { get; }

    Task<Result> HandleAsync(WorkflowDeferredEffect effect, CancellationToken cancellationToken = default);
}
