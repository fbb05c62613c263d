using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// Delivers the side effects finished workflow bursts left in <see cref="WorkflowEffectOutbox"/>:
/// claims due rows under a lease, hands each to the <see cref="IWorkflowDeferredEffectHandler"/> of
/// its kind, and marks it completed, or schedules a retry with backoff until the attempts run out.
/// </summary>
[JobName("workflows.effect-outbox")]
[JobDisplayName("بازیابی خروجی‌های ورک‌فلو")]
[JobRetry(Attempts = 0)]
[JobSingleton]
[JobPerSite]
public sealed class WorkflowEffectOutboxJob(
    PlatformDbContext db,
    WorkflowEffectPayloadProtector payloads,
    IEnumerable<IWorkflowDeferredEffectHandler> handlers,
    IClock clock,
    ILogger<WorkflowEffectOutboxJob> logger) : IJob
{
    /// <summary>Rows claimed per pass.</summary>
    internal const int BatchSize = 50;

    /// <summary>Attempts before a row is marked failed.</summary>
    internal const int MaxAttempts = 8;

    /// <summary>How long a claim holds before another pass may take the row again.</summary>
    internal static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(5);

    public async Task ExecuteAsync(IJobContext context, CancellationToken cancellationToken)
    {
        var now = clock.UtcNow;
        var lease = Guid.NewGuid();

        // Pending rows that are due, and rows whose deliverer died holding an expired lease.
        var due = await db.Set<WorkflowEffectOutbox>()
            .Where(effect => (effect.Status == WorkflowEffectOutboxStatus.Pending && effect.AvailableOnUtc <= now)
                || (effect.Status == WorkflowEffectOutboxStatus.Processing && effect.DeliveryLeaseExpiresOnUtc < now))
            .OrderBy(effect => effect.AvailableOnUtc)
            .Take(BatchSize)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (due.Count == 0)
        {
            return;
        }

        foreach (var effect in due)
        {
            effect.Status = WorkflowEffectOutboxStatus.Processing;
            effect.DeliveryLeaseId = lease;
            effect.DeliveryLeaseExpiresOnUtc = now + LeaseDuration;
        }

        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Another pass claimed some of these rows first; the next tick picks up the rest.
            logger.LogInformation("Workflow effect outbox rows were claimed by another pass.");
            return;
        }

        foreach (var effect in due)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var error = await DeliverAsync(effect, cancellationToken).ConfigureAwait(false);
            Settle(effect, error, clock.UtcNow);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<string?> DeliverAsync(WorkflowEffectOutbox effect, CancellationToken cancellationToken)
    {
        var handler = handlers.FirstOrDefault(candidate => string.Equals(candidate.Kind, effect.Kind, StringComparison.Ordinal));
        if (handler is null)
        {
            return $"No handler is registered for effect kind '{effect.Kind}'.";
        }

        try
        {
            var result = await handler.HandleAsync(
                new WorkflowDeferredEffect(effect.Kind, payloads.Unprotect(effect.ProtectedPayload), effect.IdempotencyKey),
                cancellationToken).ConfigureAwait(false);
            return result.IsSuccess ? null : result.Error.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Workflow effect {EffectId} ({Kind}) failed.", effect.Id, effect.Kind);
            return ex.Message;
        }
    }

    /// <summary>
    /// Completes a delivered row; otherwise counts the attempt and makes the row due again after
    /// 2^attempts minutes, or marks it failed once <see cref="MaxAttempts"/> is reached.
    /// </summary>
    internal static void Settle(WorkflowEffectOutbox effect, string? error, DateTimeOffset now)
    {
        effect.AttemptCount++;
        effect.DeliveryLeaseId = null;
        effect.DeliveryLeaseExpiresOnUtc = null;
        if (error is null)
        {
            effect.Status = WorkflowEffectOutboxStatus.Completed;
            effect.CompletedOnUtc = now;
            effect.LastError = null;
            return;
        }

        effect.LastError = error.Length > 1000 ? error[..1000] : error;
        if (effect.AttemptCount >= MaxAttempts)
        {
            effect.Status = WorkflowEffectOutboxStatus.Failed;
            effect.CompletedOnUtc = now;
            return;
        }

        effect.Status = WorkflowEffectOutboxStatus.Pending;
        effect.AvailableOnUtc = now + TimeSpan.FromMinutes(Math.Pow(2, effect.AttemptCount));
    }
}
