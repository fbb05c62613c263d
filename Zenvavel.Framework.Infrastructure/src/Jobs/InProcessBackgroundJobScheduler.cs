using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs;

/// <summary>
/// In-process implementation of <see cref="IBackgroundJobScheduler"/> backed by an unbounded
/// channel and a single hosted worker.
/// </summary>
/// <remarks>
/// Callers only see the interface. Jobs here must be written to be safe to run after the
/// request that enqueued them has finished — inject <c>IServiceScopeFactory</c>, never
/// request services.
/// </remarks>
internal sealed class InProcessBackgroundJobScheduler : IBackgroundJobScheduler
{
    private readonly BackgroundJobQueue _queue;

    public InProcessBackgroundJobScheduler(BackgroundJobQueue queue) => _queue = queue;

    /// <summary>
    /// TJob is resolved from the job's own scope when it runs. If it is not registered, the failure
    /// shows up then as a logged job error, not here.
    /// </summary>
    public async Task EnqueueAsync<TJob>(CancellationToken cancellationToken = default) where TJob : class, IBackgroundJob =>
        await _queue.EnqueueAsync(
            (services, ct) => services.GetRequiredService<TJob>().ExecuteAsync(ct),
            cancellationToken).ConfigureAwait(false);

    public async Task EnqueueAsync(Func<IServiceProvider, CancellationToken, Task> work, CancellationToken cancellationToken = default)
    {
        // Checked here so a null fails at the caller, before anything reaches the queue.
        ArgumentNullException.ThrowIfNull(work);

        await _queue.EnqueueAsync(work, cancellationToken).ConfigureAwait(false);
    }
}
