using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Framework.Infrastructure.Jobs;

/// <summary>
/// Unbounded in-memory queue of deferred work.
/// </summary>
/// <remarks>
/// Unbounded is deliberate: callers enqueue after finishing their real work and must never
/// block or be rejected by back-pressure. Work items are tiny delegates, so memory is bounded
/// by throughput, not queue depth.
/// </remarks>
internal sealed class BackgroundJobQueue
{
    /// <summary>
    /// SingleReader assumes one consumer, the single BackgroundJobWorker; a second reader would
    /// break that assumption. Writers are many, because any request may enqueue.
    /// </summary>
    private readonly Channel<Func<IServiceProvider, CancellationToken, Task>> _channel = Channel.CreateUnbounded<Func<IServiceProvider, CancellationToken, Task>>(
        new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

    private readonly IServiceProvider _services;

    // The current site is request-scoped and gone by the time the worker runs. Capture the
    // site here and re-enter it in the worker's own scope.
    //
    // The site accessor is resolved lazily from the provider rather than injected here: the
    // queue is a singleton, and singletons are built eagerly at start-up, which would
    // hard-require an accessor that this framework otherwise only needs on a real request.
    public BackgroundJobQueue(IServiceProvider services) => _services = services;

    /// <summary>Enqueues a work item, propagating any ambient site context to it.</summary>
    /// <param name="work">Delegate receiving the worker's scoped service provider.</param>
    public ValueTask EnqueueAsync(Func<IServiceProvider, CancellationToken, Task> work, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);

        // The site is resolved when the item is enqueued, while the request is still alive. If
        // there is no accessor or no current site, the item is queued unchanged and runs with no
        // site entered.
        var site = _services.GetService<Core.Abstractions.ISiteContextAccessor>()?.Current;

        if (site is null)
        {
            return _channel.Writer.WriteAsync(work, cancellationToken);
        }

        // Only the id is captured, so the closure holds nothing request-scoped.
        var siteId = site.SiteId;

        return _channel.Writer.WriteAsync(
            async (@scoped, token) =>
            {
                // The site is entered in the job's own scope before the work runs. If no
                // ISiteScopeFactory is registered, the work runs with no site.
                scoped.GetService<Core.Abstractions.ISiteScopeFactory>()?.Enter(scoped, siteId);

                await work(scoped, token).ConfigureAwait(false);
            },
            cancellationToken);
    }

    public IAsyncEnumerable<Func<IServiceProvider, CancellationToken, Task>> ReadAllAsync(CancellationToken cancellationToken) =>
        _channel.Reader.ReadAllAsync(cancellationToken);
}
