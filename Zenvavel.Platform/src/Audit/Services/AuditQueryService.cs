/*
 * Serves the admin audit screens with paged, newest-first lists of activity and entity-change rows
 * under optional filters, plus the distinct values that fill the filter choices. Both list methods
 * build a no-tracking query and add only the filters that were supplied. They then hand it to
 * PageAsync, which counts the filtered set and fetches one page of 30. The three option lists are
 * cached in HybridCache for one minute under fixed keys, so a newly logged action or type can take
 * up to a minute to appear.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Audit.Services;

// Read side of the audit log — filtered listing, paged.
public sealed class AuditQueryService
{
    private readonly PlatformDbContext _dbContext;
    private readonly HybridCache _cache;
    private const int PageSize = 30;
    /// <summary>
    /// Caps each option list at 200 distinct values after alphabetical sorting, so values past the
    /// 200th never appear as choices.
    /// </summary>
    private const int MaxOptions = 200;
    private static readonly HybridCacheEntryOptions ShortLived =
        new() { Expiration = TimeSpan.FromMinutes(1) };

    public AuditQueryService(PlatformDbContext dbContext, HybridCache cache)
    {
        _dbContext = dbContext;
        _cache = cache;
    }

    public async Task<PagedResult<ActivityLog>> GetActivityAsync(
        int page,
        string? action,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        CancellationToken cancellationToken = default)
    {
        IQueryable<ActivityLog> query = _dbContext.Set<ActivityLog>().AsNoTracking();

        // A null, empty or whitespace action means no filter; otherwise the match is exact.
        if (!string.IsNullOrWhiteSpace(action))
        {
            query = query.Where(log => log.Action == action);
        }

        if (fromUtc is { } from)
        {
            query = query.Where(log => log.CreatedOnUtc >= from);
        }

        // The range is half-open: fromUtc is inclusive and toUtc exclusive. Passing midnight of
        // one day and midnight of the next selects exactly that day, and no row falls into two
        // adjacent days.
        if (toUtc is { } to)
        {
            query = query.Where(log => log.CreatedOnUtc < to);
        }

        // Ordering must be applied here, before PageAsync applies Skip and Take, so each page is a
        // slice of the newest-first sequence.
        return await PageAsync(query.OrderByDescending(log => log.CreatedOnUtc), page, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<PagedResult<EntityAuditLog>> GetEntityAuditAsync(
        int page,
        string? entityType,
        string? entityId,
        string? action,
        CancellationToken cancellationToken = default)
    {
        IQueryable<EntityAuditLog> query = _dbContext.Set<EntityAuditLog>().AsNoTracking();

        // The three filters combine with AND, and any blank value is skipped.
        if (!string.IsNullOrWhiteSpace(entityType))
        {
            query = query.Where(log => log.EntityType == entityType);
        }

        if (!string.IsNullOrWhiteSpace(entityId))
        {
            query = query.Where(log => log.EntityId == entityId);
        }

        if (!string.IsNullOrWhiteSpace(action))
        {
            query = query.Where(log => log.Action == action);
        }

        return await PageAsync(query.OrderByDescending(log => log.CreatedOnUtc), page, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> GetActivityActionsAsync(CancellationToken cancellationToken = default)
    {
        // The DbContext is passed as state into a static lambda so the factory captures nothing.
        // It runs only on a cache miss, and its list is then returned to every caller until the
        // minute expires.
        return await _cache.GetOrCreateAsync(
            "audit:activity-actions",
            _dbContext,
            static async (context, ct) => await context.Set<ActivityLog>()
                .AsNoTracking()
                .Select(log => log.Action)
                .Distinct()
                .OrderBy(action => action)
                .Take(MaxOptions)
                .ToListAsync(ct)
                .ConfigureAwait(false),
            ShortLived,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Types come from rows in the entity audit table, so a type appears only after at least one
    /// change to it has been logged.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetEntityTypesAsync(CancellationToken cancellationToken = default)
    {
        return await _cache.GetOrCreateAsync(
            "audit:entity-types",
            _dbContext,
            static async (context, ct) => await context.Set<EntityAuditLog>()
                .AsNoTracking()
                .Select(log => log.EntityType)
                .Distinct()
                .OrderBy(type => type)
                .Take(MaxOptions)
                .ToListAsync(ct)
                .ConfigureAwait(false),
            ShortLived,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses its own key, separate from audit:activity-actions, because entity-change actions are
    /// read from a different table.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetEntityActionsAsync(CancellationToken cancellationToken = default)
    {
        return await _cache.GetOrCreateAsync(
            "audit:entity-actions",
            _dbContext,
            static async (context, ct) => await context.Set<EntityAuditLog>()
                .AsNoTracking()
                .Select(log => log.Action)
                .Distinct()
                .OrderBy(action => action)
                .Take(MaxOptions)
                .ToListAsync(ct)
                .ConfigureAwait(false),
            ShortLived,
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private static async Task<PagedResult<T>> PageAsync<T>(
        IQueryable<T> query,
        int page,
        CancellationToken cancellationToken)
    {
        // A page of zero or less becomes 1. A page past the end returns an empty list with the
        // real total. With 65 rows, page 3 skips 60 and returns 5.
        page = Math.Max(1, page);
        // Count and fetch are two separate queries, so a row inserted between them can make the
        // total and the items disagree.
        int total = await query.CountAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<T> items = await query
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returns the clamped page number, not the one requested, along with the fixed page size.
        return new PagedResult<T>(items, page, PageSize, total);
    }
}
