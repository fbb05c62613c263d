using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// Prunes <c>WorkflowInstances</c> rows whose age exceeds
/// <see cref="WorkflowOptions.CompletedRetention"/>. The store decides which rows qualify.
/// </summary>
/// <remarks>
/// Purge loop: re-runs <see cref="IWorkflowInstanceStore.PurgeAsync"/> until it returns <c>0</c>
/// or the running total reaches <see cref="WorkflowOptions.PurgePassLimit"/> rows. The last batch
/// may take the total past the limit.
/// </remarks>
[JobName("workflows.retention")]
[JobDisplayName("پاک‌سازی اجراهای ورک‌فلو")]
[JobQueue("low")]
[JobRetry(Attempts = 1)]
[JobSingleton]
[JobPerSite]
public sealed class WorkflowRetentionJob : IJob
{
    private readonly IWorkflowInstanceStore _instances;
    private readonly IClock _clock;
    private readonly IOptions<WorkflowOptions> _options;
    private readonly ILogger<WorkflowRetentionJob> _logger;

    /// <summary>Initializes a new instance of the <see cref="WorkflowRetentionJob"/> class.</summary>
    /// <param name="instances">Workflow instance store (owns the bulk <c>PurgeAsync</c> statement).</param>
    /// <param name="clock">Clock used to compute the retention cutoff.</param>
    /// <param name="options">Workflow retention/purge options.</param>
    /// <param name="logger">Logger.</param>
    public WorkflowRetentionJob(
        IWorkflowInstanceStore instances,
        IClock clock,
        IOptions<WorkflowOptions> options,
        ILogger<WorkflowRetentionJob> logger)
    {
        _instances = instances;
        _clock = clock;
        _options = options;
        _logger = logger;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Logs an <c>Information</c> line when any rows were removed and a <c>Warning</c> when the run
    /// reached its <see cref="WorkflowOptions.PurgePassLimit"/> ceiling.
    /// </remarks>
    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        // Options and the clock are read once, so every batch in this run uses the same cutoff
        // even if the settings reload mid-run.
        WorkflowOptions settings = _options.Value;
        DateTimeOffset now = _clock.UtcNow;

        int removed = 0;
        // If PurgePassLimit is zero or negative, no batch runs and the warning below still fires.
        while (removed < settings.PurgePassLimit)
        {
            // The cutoff is now minus CompletedRetention; with a 30-day retention, a run at noon
            // removes rows older than noon 30 days back.
            int batch = await _instances.PurgeAsync(
                now - settings.CompletedRetention,
                now,
                settings.PurgeBatchSize,
                cancellationToken).ConfigureAwait(false);

            // Zero means nothing else qualifies, so the loop ends before the cap and no warning
            // follows.
            if (batch == 0)
            {
                break;
            }

            // The limit is checked only between batches: with a limit of 1000 and a batch size of
            // 300, four batches run and up to 1200 rows go.
            removed += batch;
        }

        if (removed > 0)
        {
            _logger.LogInformation("Workflow retention removed {Count} run(s).", removed);
        }

        // This also fires when the last batch cleared the final qualifying rows exactly at the
        // limit, so "more remain" may not hold.
        if (removed >= settings.PurgePassLimit)
        {
            _logger.LogWarning(
                "Workflow retention hit its pass limit of {Limit} rows; more remain for the next pass.",
                settings.PurgePassLimit);
        }
    }
}
