/*
 * Serves the workflow run monitor with read-only EF Core queries against the platform database,
 * none of which track results in the context. GetRunsAsync filters by kind and takes per-status
 * counts at that point. It then narrows by status and correlation-key search, sorts through Order
 * and fetches one page. GetRunAsync loads one run by id, then its journal entries and outbox
 * effects in two more queries. The kind registry supplies the kind list and display names.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Models;

namespace Zenvavel.Platform.Features.Workflows.Services;

/// <summary>
/// Reads workflow runs for the admin monitor. It returns a paged list filtered by kind,
/// instance status and correlation key, with counts per status. It also returns a single
/// run with its journal and effects. The page size is clamped by normalizing the query
/// rather than trusted from the URL.
/// </summary>
public sealed class WorkflowRunQueryService
{
    private readonly PlatformDbContext db;
    private readonly IWorkflowKindRegistry kinds;

    public WorkflowRunQueryService(PlatformDbContext db, IWorkflowKindRegistry kinds)
    {
        this.db = db;
        this.kinds = kinds;
    }

    public async Task<WorkflowRunListModel> GetRunsAsync(
        PagedQuery query,
        string? kind,
        WorkflowInstanceStatus? status,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // The normalized page number is used as 1-based in the Skip below, and its Search value is
        // what the search filter and the returned model use.
        var normalized = query.Normalize(100);
        var runs = db.Set<WorkflowRun>().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(kind))
        {
            runs = runs.Where(run => run.DefinitionKey == kind);
        }

        // Counts are taken after the kind filter but before the status and search filters, so
        // every status keeps its count while one status is selected. A status with no runs has no
        // dictionary entry at all.
        var counts = await runs
            .GroupBy(run => run.Status)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToDictionaryAsync(entry => entry.Key, entry => entry.Count, cancellationToken)
            .ConfigureAwait(false);

        if (status is { } wanted)
        {
            runs = runs.Where(run => run.Status == wanted);
        }

        if (!string.IsNullOrWhiteSpace(normalized.Search))
        {
            var term = normalized.Search.Trim();
            // Runs with a null correlation key never match a search; the trimmed term is matched
            // as a substring.
            runs = runs.Where(run => run.CorrelationKey != null && run.CorrelationKey.Contains(term));
        }

        // With counts {Running: 4, Faulted: 2}, choosing Faulted gives 2, a status absent from the
        // dictionary gives 0, and no status gives 6. Reusing the counts saves a query but holds
        // only while no search term applies.
        var total = status is { } match
            ? counts.GetValueOrDefault(match)
            : counts.Values.Sum();

        // The total is the filtered set, not the page, so the pager can tell whether to
        // offer the next page.
        if (!string.IsNullOrWhiteSpace(normalized.Search))
        {
            // A search narrows the set below what the grouped counts describe, so the total is
            // recounted from the fully filtered query.
            total = await runs.CountAsync(cancellationToken).ConfigureAwait(false);
        }

        // Page 3 with a page size of 25 skips 50 rows and takes the next 25.
        var page = await Order(runs, normalized)
            .Skip((normalized.Page - 1) * normalized.PageSize)
            .Take(normalized.PageSize)
            .Select(run => new WorkflowRunListItem(
                run.Id,
                run.DefinitionKey,
                run.DefinitionVersion,
                run.Status,
                run.CurrentNodeId,
                run.WaitingFor,
                run.Outcome,
                run.FaultMessage,
                run.CorrelationKey,
                run.StartedOnUtc,
                run.CompletedOnUtc,
                run.TotalSteps))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return new WorkflowRunListModel
        {
            Runs = new PagedResult<WorkflowRunListItem>(page, normalized.Page, normalized.PageSize, total),
            Counts = counts,
            Kinds = [.. kinds.All.Select(descriptor => (descriptor.Key, descriptor.DisplayName))],
            Kind = kind,
            Status = status,
            Search = normalized.Search,
        };
    }

    /// <summary>
    /// Returns null when no run has this id, before either child query runs.
    /// </summary>
    public async Task<WorkflowRunDetailModel?> GetRunAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var run = await db.Set<WorkflowRun>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new
            {
                item.Id,
                item.DefinitionId,
                item.DefinitionKey,
                item.DefinitionVersion,
                item.Status,
                item.CurrentNodeId,
                item.WaitingFor,
                item.Outcome,
                item.FaultCode,
                item.FaultMessage,
                item.CorrelationKey,
                item.StartedOnUtc,
                item.CompletedOnUtc,
                item.ExpiresOnUtc,
                item.TotalSteps,
            })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (run is null)
        {
            return null;
        }

        // Only the newest 500 entries are fetched; ordering descending before Take is what keeps
        // the latest ones for long runs.
        var journal = await db.Set<WorkflowRunEntry>()
            .AsNoTracking()
            .Where(entry => entry.WorkflowRunId == id)
            .OrderByDescending(entry => entry.OccurredOnUtc)
            .Take(500)
            .Select(entry => new WorkflowRunEntryItem(
                entry.NodeId,
                entry.Code,
                entry.Message,
                entry.OccurredOnUtc,
                entry.ElapsedMilliseconds))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Read the newest entries and put them back in chronological order.
        journal.Reverse();

        // Effects are taken oldest first and capped at 200, so for a run with more, the earliest
        // are shown, unlike the journal.
        var effects = await db.Set<WorkflowEffectOutbox>()
            .AsNoTracking()
            .Where(effect => effect.WorkflowRunId == id)
            .OrderBy(effect => effect.CreatedOnUtc)
            .Take(200)
            .Select(effect => new WorkflowEffectOutboxItem(
                effect.Kind,
                effect.Status.ToString(),
                effect.AttemptCount,
                effect.LastError,
                effect.CreatedOnUtc,
                effect.CompletedOnUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return new WorkflowRunDetailModel
        {
            Id = run.Id,
            DefinitionId = run.DefinitionId,
            DefinitionKey = run.DefinitionKey,
            KindDisplayName = kinds.Find(run.DefinitionKey)?.DisplayName ?? run.DefinitionKey,
            DefinitionVersion = run.DefinitionVersion,
            Status = run.Status,
            CurrentNodeId = run.CurrentNodeId,
            WaitingFor = run.WaitingFor,
            Outcome = run.Outcome,
            FaultCode = run.FaultCode,
            FaultMessage = run.FaultMessage,
            CorrelationKey = run.CorrelationKey,
            StartedOnUtc = run.StartedOnUtc,
            CompletedOnUtc = run.CompletedOnUtc,
            ExpiresOnUtc = run.ExpiresOnUtc,
            TotalSteps = run.TotalSteps,
            Journal = journal,
            Effects = effects,
        };
    }

    /// <summary>
    /// "started" with descending, a null sort and any unknown value all fall to the default, newest
    /// start first.
    /// </summary>
    private static IQueryable<WorkflowRun> Order(IQueryable<WorkflowRun> runs, PagedQuery query) => query.Sort switch
    {
        "started" when !query.SortDescending => runs.OrderBy(run => run.StartedOnUtc),
        "steps" => query.SortDescending
            ? runs.OrderByDescending(run => run.TotalSteps)
            : runs.OrderBy(run => run.TotalSteps),
        "status" => query.SortDescending
            ? runs.OrderByDescending(run => run.Status)
            : runs.OrderBy(run => run.Status),
        _ => runs.OrderByDescending(run => run.StartedOnUtc),
    };
}
