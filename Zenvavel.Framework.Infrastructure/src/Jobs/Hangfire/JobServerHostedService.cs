using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Common;
using Hangfire.Server;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// Starts the Hangfire background job server on an app that sets
/// <see cref="JobsOptions.ProcessJobs"/>.
/// </summary>
/// <remarks>
/// A server that cannot start is logged and does not stop the app from starting.
/// </remarks>
internal sealed class JobServerHostedService : IHostedService, IDisposable
{
    private IServiceProvider _services;
    private IOptions<JobsOptions> _options;
    private ILogger<JobServerHostedService> _logger;

    private BackgroundJobServer? _server;

    public JobServerHostedService(
        IServiceProvider services,
        IOptions<JobsOptions> options,
        ILogger<JobServerHostedService> logger)
    {
        _services = services;
        _options = options;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Options are read once here, so later changes take effect only when the host restarts.
        JobsOptions options = _options.Value;

        // Any failure except OutOfMemoryException is logged and swallowed, leaving _server null.
        try
        {
            JobStorage storage = _services.GetRequiredService<JobStorage>();

            // Duplicates are removed after Normalize, so two entries that normalize alike listen
            // once. ShutdownTimeout is never below one second: 0 or -5 becomes 1s.
            BackgroundJobServerOptions serverOptions = new()
            {
                // Configured queues are normalized and de-duplicated; without any, every known
                // queue is listened to.
                Queues = options.Queues?.Length > 0
                    ? options.Queues.Select(JobQueues.Normalize).Distinct(StringComparer.Ordinal).ToArray()
                    : JobQueues.All.ToArray(),
                ShutdownTimeout = TimeSpan.FromSeconds(Math.Max(1, options.ShutdownTimeoutSeconds)),

                // Taken from the container when registered there, otherwise Hangfire's defaults.
                FilterProvider = _services.GetService<IJobFilterProvider>() ?? JobFilterProviders.Providers,
                Activator = _services.GetService<JobActivator>() ?? JobActivator.Current,

                // Machine name and process id identify this server on the monitoring API.
                ServerName = $"{Environment.MachineName}:{Environment.ProcessId}",
            };

            // Zero or negative leaves Hangfire's default worker count.
            if (options.WorkerCount > 0)
            {
                serverOptions.WorkerCount = options.WorkerCount;
            }

            // Background processes registered in the container run alongside the workers.
            _server = new BackgroundJobServer(
                serverOptions,
                storage,
                _services.GetServices<IBackgroundProcess>());

            _logger.LogInformation(
                "Background job server started on queues {Queues}.",
                string.Join(", ", serverOptions.Queues));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The app keeps running without processing jobs.
            _logger.LogError(
                ex,
                "The background job server could not start; scheduled and queued work will not run "
                    + "in this process. The site is otherwise unaffected.");
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Null when start failed, so there is nothing to stop.
        if (_server is null)
        {
            return;
        }

        // Requests the stop first, then waits for the server to shut down or for the host to
        // give up waiting.
        _server.SendStop();
        // Cancellation ends only the wait, not the shutdown already requested. The server is still
        // released in Dispose.
        await _server.WaitForShutdownAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Null-safe for a server that never started.
    /// </summary>
    public void Dispose() => _server?.Dispose();
}
