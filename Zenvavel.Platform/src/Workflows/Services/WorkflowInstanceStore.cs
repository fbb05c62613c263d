/*
 * Persists workflow runs as WorkflowRun rows, together with their journal entries and outbox rows
 * for deferred effects, and hands callers detached WorkflowInstanceState snapshots. Execution is a
 * lease handshake: TryAcquireExecutionAsync claims the run, then CommitExecutionAsync writes the
 * state, releases the lease and queues effects in one save. Both methods, like UpdateAsync,
 * compare the caller's RowVersion with the stored one, so a stale snapshot loses rather than
 * overwrites. Every method shares one PlatformDbContext, which is why each concurrency failure
 * detaches what it staged before returning null. PurgeAsync deletes old rows in bounded batches
 * outside the change tracker.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// The one store the engine and the designer share: runs are rows, the journal is rows, and a row's
/// version is an optimistic-concurrency token.
/// </summary>
/// <remarks>
/// <para>
/// This store persists what it is given and nothing more. It never reaches for the request, because
/// its callers are not always requests: the timer job resumes runs from the bare instance id.
/// </para>
/// </remarks>
internal sealed class WorkflowInstanceStore : IWorkflowExecutionStore, IWorkflowInstanceStore
{
    /// <summary>
    /// Shared by every method; rows loaded by the acquire, commit and update paths stay tracked
    /// here after a successful save.
    /// </summary>
    private readonly PlatformDbContext _db;

    /// <summary>Protects each deferred effect's payload before it is written to the outbox.</summary>
    private readonly WorkflowEffectPayloadProtector _effectPayloads;
    /// <summary>
    /// Used only after a successful commit, to queue the outbox pump right away.
    /// </summary>
    private readonly IJobService _jobs;
    /// <summary>
    /// Stamps the outbox rows; lease and update times come from the caller instead.
    /// </summary>
    private readonly IClock _clock;
    private readonly ILogger<WorkflowInstanceStore> _logger;

    public WorkflowInstanceStore(
        PlatformDbContext db,
        WorkflowEffectPayloadProtector effectPayloads,
        IJobService jobs,
        IClock clock,
        ILogger<WorkflowInstanceStore> logger)
    {
        _db = db;
        _effectPayloads = effectPayloads;
        _jobs = jobs;
        _clock = clock;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no row has this id; the projection is untracked, so the snapshot never
    /// lingers in the shared context.
    /// </summary>
    public async Task<WorkflowInstanceState?> FindAsync(Guid instanceId, CancellationToken cancellationToken = default)
    {
        return await ProjectWithoutTracking(_db.Set<WorkflowRun>().Where(run => run.Id == instanceId))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Only Running or Suspended runs match; if several do, the one with the latest StartedOnUtc is
    /// returned.
    /// </summary>
    public async Task<WorkflowInstanceState?> FindActiveByCorrelationAsync(
        string definitionKey,
        string correlationKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(definitionKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(correlationKey);

        return await ProjectWithoutTracking(_db.Set<WorkflowRun>().Where(run =>
                run.DefinitionKey == definitionKey
                && run.CorrelationKey == correlationKey
                && (run.Status == WorkflowInstanceStatus.Running || run.Status == WorkflowInstanceStatus.Suspended))
            .OrderByDescending(run => run.StartedOnUtc))
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Id is not copied, so the saved row gets its own; Outcome, fault fields and CompletedOnUtc
    /// are not copied either, so a new row starts without them.
    /// </summary>
    public async Task<WorkflowInstanceState> CreateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);

        var row = new WorkflowRun
        {
            DefinitionId = instance.DefinitionId,
            DefinitionKey = instance.DefinitionKey,
            DefinitionVersion = instance.DefinitionVersion,
            Status = instance.Status,
            CurrentNodeId = instance.CurrentNodeId,
            WaitingFor = instance.WaitingFor,
            VariablesJson = instance.VariablesJson,
            UserId = instance.UserId,
            CorrelationKey = instance.CorrelationKey,
            IpHash = instance.IpHash,
            StartedOnUtc = instance.StartedOnUtc,
            UpdatedOnUtc = instance.UpdatedOnUtc,
            ExpiresOnUtc = instance.ExpiresOnUtc,
            TotalSteps = instance.TotalSteps,
            ExecutionLeaseId = instance.ExecutionLeaseId,
            ExecutionLeaseExpiresOnUtc = instance.ExecutionLeaseExpiresOnUtc,
        };

        _db.Add(row);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // `with` copies the old ticket; the write above stamped a fresh one.
        return instance with { Id = row.Id, RowVersion = row.RowVersion };
    }

    /// <summary>
    /// Returns null when the row is missing, another unexpired lease holds it, the caller has no
    /// RowVersion, or a concurrent writer wins; otherwise it returns a fresh snapshot whose
    /// RowVersion and lease the caller must pass on to CommitExecutionAsync.
    /// </summary>
    public async Task<WorkflowInstanceState?> TryAcquireExecutionAsync(
        WorkflowInstanceState instance,
        Guid leaseId,
        DateTimeOffset acquiredOnUtc,
        DateTimeOffset leaseExpiresOnUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);

        var row = await _db.Set<WorkflowRun>().FirstOrDefaultAsync(run => run.Id == instance.Id, cancellationToken)
            .ConfigureAwait(false);
        // && binds tighter than ||, so a held lease blocks only while it is unexpired: with a
        // lease expiring at 10:05, a claim at 10:04 is refused and a claim at 10:06 takes over.
        if (row is null || row.ExecutionLeaseId is not null && row.ExecutionLeaseExpiresOnUtc > acquiredOnUtc)
        {
            return null;
        }

        var expectedRowVersion = instance.RowVersion;
        // Without the caller's token there is nothing to compare against, so the claim is refused
        // rather than made blindly.
        if (expectedRowVersion is null || expectedRowVersion.Length == 0)
        {
            return null;
        }

        // Replacing the loaded token with the caller's makes the UPDATE match only if nobody wrote
        // the row since the caller read it; otherwise no row matches and the save throws
        // DbUpdateConcurrencyException.
        _db.Entry(row).Property(entity => entity.RowVersion).OriginalValue = expectedRowVersion;

        row.ExecutionLeaseId = leaseId;
        row.ExecutionLeaseExpiresOnUtc = leaseExpiresOnUtc;
        row.UpdatedOnUtc = acquiredOnUtc;

        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The row keeps the rejected lease edits; detaching stops a later save on this context
            // from sending them again.
            _db.Entry(row).State = EntityState.Detached;
            _logger.LogInformation("Workflow run {InstanceId} could not be claimed because another burst won.", instance.Id);
            return null;
        }

        // Built from the tracked row after the save, so it carries the new lease and the token the
        // save produced.
        return ToState(row);
    }

    /// <summary>
    /// Only the holder of the current lease can commit, and only from the snapshot it got after
    /// acquiring; a null result means nothing was written.
    /// </summary>
    public async Task<WorkflowInstanceState?> CommitExecutionAsync(
        WorkflowInstanceState instance,
        Guid leaseId,
        IReadOnlyList<WorkflowJournalEntry> journalEntries,
        IReadOnlyList<WorkflowDeferredEffect> deferredEffects,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);
        ArgumentNullException.ThrowIfNull(journalEntries);
        ArgumentNullException.ThrowIfNull(deferredEffects);

        var row = await _db.Set<WorkflowRun>().FirstOrDefaultAsync(run => run.Id == instance.Id, cancellationToken)
            .ConfigureAwait(false);
        // A missing row makes row?.ExecutionLeaseId null, which never equals a Guid, so the
        // missing and lost-lease cases share this exit.
        if (row?.ExecutionLeaseId != leaseId || instance.RowVersion is not { Length: > 0 })
        {
            return null;
        }

        // The caller's token becomes the comparison value, as in TryAcquireExecutionAsync, so a
        // row changed since the claim rejects the whole save.
        _db.Entry(row).Property(entity => entity.RowVersion).OriginalValue = instance.RowVersion!;

        // Apply writes only the run's mutable fields; the lease is cleared separately just below.
        Apply(instance, row);
        row.ExecutionLeaseId = null;
        row.ExecutionLeaseExpiresOnUtc = null;
        // AddJournal only stages rows; the save below writes them together with the run update.
        AddJournal(instance.Id, journalEntries);

        // One timestamp for the whole batch, so every effect row is due immediately.
        var now = _clock.UtcNow;
        foreach (var effect in deferredEffects)
        {
            // Clearing the held row and enqueueing its effects must succeed or fail together. The
            // DB-backed outbox pump also closes the post-commit queue crash window on the next tick.
            _db.Add(new WorkflowEffectOutbox
            {
                WorkflowRunId = instance.Id,
                IdempotencyKey = Truncate(effect.IdempotencyKey, 128),
                Kind = Truncate(effect.Kind, 128),
                ProtectedPayload = _effectPayloads.Protect(effect.PayloadJson),
                AvailableOnUtc = now,
                CreatedOnUtc = now,
            });
        }

        try
        {
            // One save commits the lease release, journal and every outbox row.
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            // Detaching drops the rejected run edits, journal rows and outbox rows, so a later save
            // on this context does not retry them.
            _db.Entry(row).State = EntityState.Detached;
            // Materialized with ToList before states are changed, so the tracker's entry set is
            // not modified while it is being enumerated.
            foreach (var pending in _db.ChangeTracker.Entries()
                .Where(e => e.State == EntityState.Added
                    && (e.Entity is WorkflowRunEntry j && j.WorkflowRunId == instance.Id
                        || e.Entity is WorkflowEffectOutbox o && o.WorkflowRunId == instance.Id))
                .ToList())
            {
                pending.State = EntityState.Detached;
            }

            _logger.LogInformation("Workflow run {InstanceId} lost its execution lease before commit.", instance.Id);
            return null;
        }

        // A commit without effects has nothing for the pump to deliver, so no job is queued.
        if (deferredEffects.Count > 0)
        {
            // Delivery remains correct even if this never reaches the queue — the due row is durable.
            try
            {
                _jobs.Enqueue<WorkflowEffectOutboxJob>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Workflow effects for run {InstanceId} were committed but the immediate pump could not be queued.", instance.Id);
            }
        }

        // The returned snapshot has the lease cleared and the token from this save, ready for the
        // next acquire.
        return ToState(row);
    }

    /// <summary>
    /// Unlike the lease methods, a missing or empty RowVersion does not refuse the write: the
    /// comparison then uses the token just loaded, so only a write landing between this load and
    /// the save can reject it.
    /// </summary>
    public async Task<WorkflowInstanceState?> UpdateAsync(WorkflowInstanceState instance, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // Tracked, so the service's RowVersion is the comparison value and the store's fresh one is
        // the assignment — the gap between the two tokens is exactly one writer's burst.
        var row = await _db.Set<WorkflowRun>().FirstOrDefaultAsync(run => run.Id == instance.Id, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        var expectedRowVersion = instance.RowVersion;
        if (expectedRowVersion is not null && expectedRowVersion.Length > 0)
        {
            _db.Entry(row).Property(entity => entity.RowVersion).OriginalValue = expectedRowVersion;
        }

        Apply(instance, row);

        // The lease is copied as the caller has it, so passing null releases it and passing a
        // lease id sets one, with no check of who held it before.
        row.ExecutionLeaseId = instance.ExecutionLeaseId;
        row.ExecutionLeaseExpiresOnUtc = instance.ExecutionLeaseExpiresOnUtc;

        try
        {
            await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateConcurrencyException)
        {
            _db.Entry(row).State = EntityState.Detached;
            _logger.LogInformation("Workflow run {InstanceId} was advanced concurrently; this burst was discarded.", instance.Id);
            return null;
        }

        // Only RowVersion is refreshed; every other field is returned as the caller sent it.
        return instance with { RowVersion = row.RowVersion };
    }

    /// <summary>
    /// The save also flushes any other pending changes on the shared context.
    /// </summary>
    public async Task AppendJournalAsync(Guid instanceId, IReadOnlyList<WorkflowJournalEntry> entries, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // An empty batch returns without a database round trip.
        if (entries.Count == 0)
        {
            return;
        }

        AddJournal(instanceId, entries);
        await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each sweep deletes at most batchSize rows, so one call removes up to twice that: with
    /// batchSize 500, 500 finished and 120 expired runs return 620. Runs with neither
    /// CompletedOnUtc nor ExpiresOnUtc set are never purged.
    /// </summary>
    public async Task<int> PurgeAsync(DateTimeOffset completedBefore, DateTimeOffset expiredBefore, int batchSize, CancellationToken cancellationToken = default)
    {
        // Two bounded sweeps rather than one disjunction SQL can plan as an index union: settled runs
        // first, then abandoned ones. ExecuteDelete bypasses the change tracker entirely.
        var finished = await _db.Set<WorkflowRun>()
            .Where(run => run.CompletedOnUtc != null && run.CompletedOnUtc < completedBefore)
            .OrderBy(run => run.CompletedOnUtc)
            .Take(batchSize)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        // Limited to runs that never completed, so no row is counted by both sweeps.
        var expired = await _db.Set<WorkflowRun>()
            .Where(run => run.CompletedOnUtc == null && run.ExpiresOnUtc != null && run.ExpiresOnUtc < expiredBefore)
            .OrderBy(run => run.ExpiresOnUtc)
            .Take(batchSize)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        return finished + expired;
    }

    /// <summary>
    /// Shared by the two lookups so that both fill the same fields, and the projection runs in the
    /// query itself.
    /// </summary>
    private static IQueryable<WorkflowInstanceState> ProjectWithoutTracking(IQueryable<WorkflowRun> query) =>
        query.AsNoTracking()
            .Select(run => new WorkflowInstanceState
            {
                Id = run.Id,
                DefinitionId = run.DefinitionId,
                DefinitionKey = run.DefinitionKey,
                DefinitionVersion = run.DefinitionVersion,
                Status = run.Status,
                CurrentNodeId = run.CurrentNodeId,
                WaitingFor = run.WaitingFor,
                VariablesJson = run.VariablesJson,
                Outcome = run.Outcome,
                FaultCode = run.FaultCode,
                FaultMessage = run.FaultMessage,
                UserId = run.UserId,
                CorrelationKey = run.CorrelationKey,
                IpHash = run.IpHash,
                StartedOnUtc = run.StartedOnUtc,
                UpdatedOnUtc = run.UpdatedOnUtc,
                CompletedOnUtc = run.CompletedOnUtc,
                ExpiresOnUtc = run.ExpiresOnUtc,
                TotalSteps = run.TotalSteps,
                RowVersion = run.RowVersion,
                ExecutionLeaseId = run.ExecutionLeaseId,
                ExecutionLeaseExpiresOnUtc = run.ExecutionLeaseExpiresOnUtc,
            });

    /// <summary>
    /// Same mapping as the projection, used for rows that are already tracked after a save.
    /// </summary>
    private static WorkflowInstanceState ToState(WorkflowRun run) => new()
    {
        Id = run.Id,
        DefinitionId = run.DefinitionId,
        DefinitionKey = run.DefinitionKey,
        DefinitionVersion = run.DefinitionVersion,
        Status = run.Status,
        CurrentNodeId = run.CurrentNodeId,
        WaitingFor = run.WaitingFor,
        VariablesJson = run.VariablesJson,
        Outcome = run.Outcome,
        FaultCode = run.FaultCode,
        FaultMessage = run.FaultMessage,
        UserId = run.UserId,
        CorrelationKey = run.CorrelationKey,
        IpHash = run.IpHash,
        StartedOnUtc = run.StartedOnUtc,
        UpdatedOnUtc = run.UpdatedOnUtc,
        CompletedOnUtc = run.CompletedOnUtc,
        ExpiresOnUtc = run.ExpiresOnUtc,
        TotalSteps = run.TotalSteps,
        RowVersion = run.RowVersion,
        ExecutionLeaseId = run.ExecutionLeaseId,
        ExecutionLeaseExpiresOnUtc = run.ExecutionLeaseExpiresOnUtc,
    };

    /// <summary>
    /// Identity, definition, user, correlation, start, expiry and lease fields are left untouched;
    /// callers set the lease themselves.
    /// </summary>
    private static void Apply(WorkflowInstanceState instance, WorkflowRun row)
    {
        row.Status = instance.Status;
        row.CurrentNodeId = instance.CurrentNodeId;
        row.WaitingFor = instance.WaitingFor;
        row.VariablesJson = instance.VariablesJson;
        row.Outcome = instance.Outcome;
        row.FaultCode = instance.FaultCode;
        row.FaultMessage = instance.FaultMessage;
        row.UpdatedOnUtc = instance.UpdatedOnUtc;
        row.CompletedOnUtc = instance.CompletedOnUtc;
        row.TotalSteps = instance.TotalSteps;
    }

    /// <summary>
    /// NodeId and Code are stored as given; only Message is cut to fit.
    /// </summary>
    private void AddJournal(Guid instanceId, IReadOnlyList<WorkflowJournalEntry> entries)
    {
        foreach (var entry in entries)
        {
            _db.Add(new WorkflowRunEntry
            {
                WorkflowRunId = instanceId,
                NodeId = entry.NodeId,
                Code = entry.Code,
                Message = Truncate(entry.Message, 1000),
                OccurredOnUtc = entry.OccurredOnUtc,
                ElapsedMilliseconds = entry.ElapsedMilliseconds,
            });
        }
    }

    /// <summary>
    /// Keeps the first max characters: a 1,500-character message stored through AddJournal keeps
    /// its first 1,000.
    /// </summary>
    private static string Truncate(string value, int max) => value.Length <= max ? value : value[..max];
}
