/*
 * Reads stored system log rows for an audit view. Apply builds a shared filter that both
 * GetPageAsync and GetLevelCountsAsync start from, so page rows and level counts agree on
 * category, search and date range. Page and count queries hit the database on every call. The
 * category list and the storage summary instead go through the hybrid cache for one minute under a
 * shared tag. The service holds no state of its own beyond the injected context and cache.
 */
using Zenvavel.Framework.Infrastructure.Logging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Platform.Features.Audit.Models;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Audit.Services;

public sealed class SystemLogQueryService(
    PlatformDbContext dbContext,
    HybridCache cache)
{
    /// <summary>
    /// Page 3, for example, skips 100 rows and takes the next 50.
    /// </summary>
    public const int PageSize = 50;
    private const int MaxCategories = 200;
    /// <summary>
    /// Upper bound for the in-memory paging path, both on the caller's known total and on how many
    /// rows are buffered.
    /// </summary>
    private const int SmallResultLimit = 200;
    private static readonly HybridCacheEntryOptions ShortLived = new()
    {
        Expiration = TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// knownTotal comes from the caller. A value from 1 to 200 streams the filtered rows once and
    /// pages them in memory, while zero, negative or larger values page on the database with Skip
    /// and Take.
    /// </summary>
    public async Task<IReadOnlyList<SystemLogListItem>> GetPageAsync(
        SystemLogQuery query,
        int knownTotal,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A page of zero or less is clamped to 1, so the skip offset is never negative.
        var page = Math.Max(1, query.Page);
        var baseQuery = Project(Apply(dbContext.Set<SystemLog>()
            .AsNoTracking(), query)
            .OrderByDescending(log => log.CreatedOnUtc));

        if (knownTotal > 0 && knownTotal <= SmallResultLimit)
        {
            // Initial capacity leaves a little slack over the expected count but never exceeds the
            // 200 row cap; for a knownTotal of 120 it is 128.
            var buffer = new List<SystemLogListItem>(Math.Min(knownTotal + 8, SmallResultLimit));
            await foreach (var item in baseQuery.AsAsyncEnumerable().WithCancellation(cancellationToken))
            {
                buffer.Add(item);
                if (buffer.Count >= SmallResultLimit)
                {
                    break;
                }
            }

            // With 120 buffered rows, page 2 skips 50 and returns rows 51 to 100, while page 4
            // returns an empty list.
            return buffer.Skip((page - 1) * PageSize).Take(PageSize).ToList();
        }

        return await baseQuery
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Selecting into the list item lets the query fetch only these columns instead of tracking
    /// full entities.
    /// </summary>
    private static IQueryable<SystemLogListItem> Project(IQueryable<SystemLog> query)
    {
        return query.Select(static log => new SystemLogListItem
        {
            Id = log.Id,
            CreatedOnUtc = log.CreatedOnUtc,
            Level = log.Level,
            Category = log.Category,
            Message = log.Message,
            EventId = log.EventId,
            EventName = log.EventName,
            ExceptionType = log.ExceptionType,
            Exception = log.Exception,
            RequestPath = log.RequestPath,
            RequestMethod = log.RequestMethod,
            UserName = log.UserName,
            IpAddress = log.IpAddress,
            CorrelationId = log.CorrelationId,
            TraceId = log.TraceId,
            MachineName = log.MachineName
        });
    }

    public async Task<IReadOnlyDictionary<int, int>> GetLevelCountsAsync(
        SystemLogQuery query,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // The level filter is left out so the counts cover every level that the other filters
        // allow.
        var rows = await Apply(dbContext.Set<SystemLog>().AsNoTracking(), query, includeLevel: false)
            .GroupBy(log => log.Level)
            .Select(group => new { Level = group.Key, Count = group.Count() })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Levels with no matching rows do not appear as keys in the dictionary.
        return rows.ToDictionary(entry => entry.Level, entry => entry.Count);
    }

    public async Task<IReadOnlyList<string>> GetCategoriesAsync(
        CancellationToken cancellationToken = default)
    {
        // The context is passed as factory state so the lambda can stay static. At most 200
        // distinct categories are returned, in sorted order, and the result is reused for one
        // minute.
        return await cache.GetOrCreateAsync(
            "system-log:categories",
            dbContext,
            static async (context, ct) => await context.Set<SystemLog>()
                .AsNoTracking()
                .Select(log => log.Category)
                .Distinct()
                .OrderBy(category => category)
                .Take(MaxCategories)
                .ToListAsync(ct)
                .ConfigureAwait(false),
            ShortLived,
            tags: ["zenvavel-system-log"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<SystemLogStorageState> GetStorageStateAsync(
        CancellationToken cancellationToken = default)
    {
        return await cache.GetOrCreateAsync(
            "system-log:storage",
            dbContext,
            static async (context, ct) =>
            {
                var logs = context.Set<SystemLog>().AsNoTracking();
                var stored = await logs.CountAsync(ct).ConfigureAwait(false);
                // An empty table gives a null oldest timestamp without running the second query.
                var oldest = stored == 0
                    ? null
                    : await logs.MinAsync(log => (DateTimeOffset?)log.CreatedOnUtc, ct).ConfigureAwait(false);
                return new SystemLogStorageState(stored, oldest);
            },
            ShortLived,
            tags: ["zenvavel-system-log"],
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private static IQueryable<SystemLog> Apply(
        IQueryable<SystemLog> query,
        SystemLogQuery filter,
        bool includeLevel = true)
    {
        if (includeLevel && filter.Level is { } level)
        {
            // The level is converted to int outside the lambda so the comparison is made against
            // the integer column.
            var value = (int)level;
            query = query.Where(log => log.Level == value);
        }

        if (!string.IsNullOrWhiteSpace(filter.Category))
        {
            var category = filter.Category;
            query = query.Where(log => log.Category == category);
        }

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            var search = filter.Search;
            // A row matches if the search text occurs in any of these five columns; the nullable
            // columns are null-checked first.
            query = query.Where(log => log.Message.Contains(search)
                                       || log.Category.Contains(search)
                                       || (log.ExceptionType != null && log.ExceptionType.Contains(search))
                                       || (log.RequestPath != null && log.RequestPath.Contains(search))
                                       || (log.CorrelationId != null && log.CorrelationId.Contains(search)));
        }

        if (filter.FromUtc is { } from)
        {
            query = query.Where(log => log.CreatedOnUtc >= from);
        }

        if (filter.ToUtc is { } to)
        {
            // FromUtc is inclusive and ToUtc exclusive, so midnight to the next midnight covers
            // exactly one day.
            query = query.Where(log => log.CreatedOnUtc < to);
        }

        return query;
    }
}
