using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Infrastructure.Jobs;

/// <summary>
/// Hosted service that drains the <see cref="BackgroundJobQueue"/>.
/// </summary>
/// <remarks>
/// <para><b>One DI scope per job.</b> DbContext and Unit of Work are scoped services; a
/// long-lived consumer must never share the container's root provider with them — they are
/// not thread- or long-lifetime-safe and would be held open for the whole process.</para>
/// <para><b>A failing job never kills the worker.</b> Exceptions are logged and the loop
/// continues; otherwise one bad job would silently stop every later notification.</para>
/// </remarks>
internal sealed class BackgroundJobWorker : BackgroundService
{
    private readonly BackgroundJobQueue _queue;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<BackgroundJobWorker> _logger;

    public BackgroundJobWorker(BackgroundJobQueue queue, IServiceScopeFactory scopeFactory, ILogger<BackgroundJobWorker> logger)
    {
        _queue = queue;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Jobs run one at a time in arrival order, so a slow job delays every job behind it.
        await foreach (var work in _queue.ReadAllAsync(stoppingToken).ConfigureAwait(false))
        {
            try
            {
                // The scope is disposed after each job, even when the job throws, so scoped
                // services never outlive it.
                await using var scope = _scopeFactory.CreateAsyncScope();

                await work(scope.ServiceProvider, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "A background job failed.");
            }
        }
    }
}
