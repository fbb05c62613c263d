namespace Zenvavel.Framework.Core.Jobs;

/// <summary>In-process work item run by <see cref="IBackgroundJobScheduler"/>.</summary>
public interface IBackgroundJob
{
    Task ExecuteAsync(CancellationToken cancellationToken);
}
