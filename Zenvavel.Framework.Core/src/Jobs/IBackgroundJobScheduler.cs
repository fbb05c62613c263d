namespace Zenvavel.Framework.Core.Jobs;

/// <summary>Queues non-durable work to run after the current request, in its own service scope.</summary>
public interface IBackgroundJobScheduler
{
    Task EnqueueAsync<TJob>(CancellationToken cancellationToken = default) where TJob : class, IBackgroundJob;

    Task EnqueueAsync(Func<IServiceProvider, CancellationToken, Task> work, CancellationToken cancellationToken = default);
}
