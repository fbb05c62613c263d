/*
 * Manages stored redirect rules. It lists them with search and paging, and creates, updates or
 * deletes them. Create and update both send input through NormalizeAsync, which cleans each path
 * with NormalizePath and rejects reserved, identical, duplicate or live-content sources.
 * NormalizeAsync also follows the existing redirect chain from the target, refusing cycles and
 * keeping the chain's final destination. Each successful write saves through the shared
 * PlatformDbContext and then evicts the redirect cache tag. Validation and not-found failures come
 * back as Result errors, while a null input throws.
 */
using Microsoft.EntityFrameworkCore;
using Zenvavel.Platform.Content.Domain;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Seo.Models;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Web.Caching;

namespace Zenvavel.Platform.Features.Seo.Services;

public sealed class SeoRedirectService
{
    /// <summary>
    /// Upper bound on rules loaded for the cycle walk. Beyond it, NormalizeAsync refuses every
    /// create or update with seo.redirect_limit instead of checking a partial graph.
    /// </summary>
    private const int MaxRulesForCycleCheck = 20000;
    private readonly PlatformDbContext dbContext;
    private readonly ICacheTagInvalidator cacheInvalidator;
    /// <summary>
    /// Each provider is asked about the source path with its leading and trailing slashes removed,
    /// and any provider answering yes rejects the rule.
    /// </summary>
    private readonly IEnumerable<IReservedContentPathProvider> reservedPathProviders;

    public SeoRedirectService(
        PlatformDbContext dbContext,
        ICacheTagInvalidator cacheInvalidator,
        IEnumerable<IReservedContentPathProvider> reservedPathProviders)
    {
        this.dbContext = dbContext;
        this.cacheInvalidator = cacheInvalidator;
        this.reservedPathProviders = reservedPathProviders;
    }

    public async Task<SeoRedirectIndexModel> GetIndexAsync(
        PagedQuery query, CancellationToken cancellationToken = default)
    {
        query = query.Normalize(200);
        IQueryable<RedirectRule> rows = dbContext.Set<RedirectRule>().AsNoTracking();
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            string search = query.Search.Trim();
            // The search text is trimmed and matched as a substring of either the source or the
            // target path.
            rows = rows.Where(rule => rule.FromPath.Contains(search) || rule.ToPath.Contains(search));
        }

        // Counted before ordering and paging, so the total covers every matching rule, not just
        // this page.
        int total = await rows.CountAsync(cancellationToken).ConfigureAwait(false);
        // Most recent activity comes first, and a rule never modified sorts by its creation time.
        // With page 3 and size 20, 40 rows are skipped and 20 taken.
        List<SeoRedirectListItem> items = await rows
            .OrderByDescending(rule => rule.ModifiedOnUtc ?? rule.CreatedOnUtc)
            .Skip((query.Page - 1) * query.PageSize)
            .Take(query.PageSize)
            .Select(rule => new SeoRedirectListItem(
                rule.Id, rule.FromPath, rule.ToPath, rule.IsPermanent,
                rule.PreserveQueryString, rule.CreatedOnUtc, rule.ModifiedOnUtc))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return new SeoRedirectIndexModel
        {
            Items = new PagedResult<SeoRedirectListItem>(items, query.Page, query.PageSize, total),
            Search = query.Search
        };
    }

    public async Task<Result<Guid>> CreateAsync(SeoRedirectInput input, CancellationToken cancellationToken = default)
    {
        // A null excludingId means every stored rule takes part in the duplicate and cycle checks.
        Result<NormalizedRedirect> normalized = await NormalizeAsync(input, excludingId: null, cancellationToken).ConfigureAwait(false);
        if (normalized.IsFailure)
        {
            return Result.Failure<Guid>(normalized.Error);
        }

        // ToPath gets the flattened destination from NormalizeAsync, which differs from
        // input.ToPath when the target is itself redirected.
        RedirectRule rule = new()
        {
            FromPath = normalized.Value.From,
            ToPath = normalized.Value.To,
            IsPermanent = input.IsPermanent,
            PreserveQueryString = input.PreserveQueryString
        };
        dbContext.Add(rule);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Eviction follows the save, so entries rebuilt afterwards read the new row.
        await InvalidateAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(rule.Id);
    }

    public async Task<Result> UpdateAsync(SeoRedirectInput input, CancellationToken cancellationToken = default)
    {
        // Loaded with tracking, so SaveChangesAsync writes the assignments below without a
        // separate update call.
        RedirectRule? rule = await dbContext.Set<RedirectRule>()
            .FirstOrDefaultAsync(item => item.Id == input.Id, cancellationToken).ConfigureAwait(false);
        if (rule is null)
        {
            return Result.Failure(new Error("seo.redirect_not_found", "تغییر مسیر یافت نشد."));
        }

        // Passing the rule's own id keeps its stored row from counting as a duplicate source and
        // drops its old edge from the cycle graph.
        Result<NormalizedRedirect> normalized = await NormalizeAsync(input, excludingId: rule.Id, cancellationToken).ConfigureAwait(false);
        if (normalized.IsFailure)
        {
            return Result.Failure(normalized.Error);
        }

        rule.FromPath = normalized.Value.From;
        rule.ToPath = normalized.Value.To;
        rule.IsPermanent = input.IsPermanent;
        rule.PreserveQueryString = input.PreserveQueryString;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        RedirectRule? rule = await dbContext.Set<RedirectRule>()
            .FirstOrDefaultAsync(item => item.Id == id, cancellationToken).ConfigureAwait(false);
        if (rule is null)
        {
            return Result.Failure(new Error("seo.redirect_not_found", "تغییر مسیر یافت نشد."));
        }

        dbContext.Remove(rule);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await InvalidateAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    private async Task<Result<NormalizedRedirect>> NormalizeAsync(
        SeoRedirectInput input, Guid? excludingId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        Result<string> fromResult = NormalizePath(input.FromPath, isSource: true);
        if (fromResult.IsFailure)
        {
            return Result.Failure<NormalizedRedirect>(fromResult.Error);
        }

        Result<string> toResult = NormalizePath(input.ToPath, isSource: false);
        if (toResult.IsFailure)
        {
            return Result.Failure<NormalizedRedirect>(toResult.Error);
        }

        string from = fromResult.Value;
        string to = toResult.Value;
        // Providers get the path without slashes, so /blog/post is checked as blog/post.
        if (reservedPathProviders.Any(provider => provider.IsReserved(from.Trim('/'))))
        {
            return Result.Failure<NormalizedRedirect>(
                new Error("seo.redirect_reserved", "مسیر مبدأ جزو مسیرهای عمومی رزروشدهٔ سیستم است."));
        }

        // Compared case-insensitively, so /Blog to /blog is refused. A target that reaches the
        // source only through other rules is caught by the cycle walk instead.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<NormalizedRedirect>(new Error("seo.redirect_same", "مسیر مبدأ و مقصد نمی\u200Cتوانند یکسان باشند."));
        }

        if (await dbContext.Set<RedirectRule>().AsNoTracking()
            .AnyAsync(rule => rule.FromPath == from &&
                (excludingId == null || rule.Id != excludingId), cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<NormalizedRedirect>(
                new Error("seo.redirect_duplicate", "برای این مسیر مبدأ قبلاً تغییر مسیر ثبت شده است."));
        }

        // Content route slugs carry no slashes, so the source is compared the same way, and only
        // active routes block it.
        string sourceSlug = from.Trim('/');
        if (await dbContext.Set<ContentRoute>().AsNoTracking()
            .AnyAsync(route => route.IsActive && route.Slug == sourceSlug, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<NormalizedRedirect>(
                new Error("seo.redirect_live_route", "مسیر مبدأ متعلق به یک محتوای فعال است و نمی\u200Cتواند بازنویسی شود."));
        }

        // One row more than the limit is fetched, so an over-limit table is detected without a
        // separate count.
        var allRules = await dbContext.Set<RedirectRule>().AsNoTracking()
            .Where(rule => excludingId == null || rule.Id != excludingId)
            .OrderBy(rule => rule.Id)
            .Take(MaxRulesForCycleCheck + 1)
            .Select(rule => new { rule.FromPath, rule.ToPath })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (allRules.Count > MaxRulesForCycleCheck)
        {
            return Result.Failure<NormalizedRedirect>(
                new Error("seo.redirect_limit", "تعداد تغییر مسیرها از ظرفیت بررسی امن عبور کرده است."));
        }

        // Maps each source to its target case-insensitively. If stored sources differ only in
        // case, the first in Id order supplies the target.
        Dictionary<string, string> graph = allRules.GroupBy(rule => rule.FromPath, StringComparer.OrdinalIgnoreCase).ToDictionary(
            group => group.Key, group => group.First().ToPath, StringComparer.OrdinalIgnoreCase);
        // The new rule's source is marked as visited first, so any chain leading back to it ends
        // in a cycle error.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { from };
        string current = to;
        // Walks the chain from the new target. For example, with stored /b→/c and /c→/d, a new
        // /a→/b visits /b and /c and stops at /d. Each pass adds a path or fails, so the loop ends
        // within the graph's size.
        while (graph.TryGetValue(current, out string? next))
        {
            if (!seen.Add(current))
            {
                return Result.Failure<NormalizedRedirect>(
                    new Error("seo.redirect_cycle", "این تغییر مسیر باعث ایجاد حلقه می\u200Cشود."));
            }

            current = next;
        }

        // The last path has no outgoing rule but may already be visited, notably the source. For
        // example, with stored /b→/a, a new /a→/b reaches /a here and fails.
        if (!seen.Add(current))
        {
            return Result.Failure<NormalizedRedirect>(
                new Error("seo.redirect_cycle", "این تغییر مسیر باعث ایجاد حلقه می\u200Cشود."));
        }

        // The chain's end becomes the target, so /a→/b in the example above is returned as /a→/d.
        return Result.Success(new NormalizedRedirect(from, current));
    }

    private static Result<string> NormalizePath(string? value, bool isSource)
    {
        string? path = value?.Trim();
        if (string.IsNullOrWhiteSpace(path) || path.Length > 400 || !path.StartsWith('/') ||
            path.StartsWith("//", StringComparison.Ordinal) || path.Contains('\\') ||
            path.Contains('?') || path.Contains('#') || path.Any(char.IsControl))
        {
            return Result.Failure<string>(new Error(
                "seo.redirect_path_invalid",
                "مسیر باید داخلی، با / شروع و بدون Query String یا Fragment باشد."));
        }

        // Empty segments are dropped and each segment is trimmed, so '/ blog//post/' becomes
        // '/blog/post' and '///' becomes '/'.
        string normalized = "/" + string.Join(
            '/', path.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Only sources are checked here. The root and the admin and preview areas, matched
        // case-insensitively on whole segments, cannot be sources, though they may be targets.
        if (isSource && (normalized == "/" ||
            normalized.Equals("/admin", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("/preview", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("/preview/", StringComparison.OrdinalIgnoreCase)))
        {
            return Result.Failure<string>(new Error("seo.redirect_reserved", "مسیر مبدأ جزو مسیرهای رزروشدهٔ سیستم است."));
        }

        return Result.Success(normalized);
    }

    private ValueTask InvalidateAsync(CancellationToken cancellationToken)
    {
        // Evicts by one shared tag rather than per path, so any write clears every cached entry
        // under that tag.
        return cacheInvalidator.EvictAsync(["zenvavel-redirects"], cancellationToken);
    }

    /// <summary>
    /// From is the normalized source, and To is the end of the followed chain rather than
    /// necessarily the input target.
    /// </summary>
    private sealed record NormalizedRedirect(string From, string To);
}
