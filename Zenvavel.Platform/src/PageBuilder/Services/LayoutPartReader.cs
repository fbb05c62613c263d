/*
 * Loads one header or footer for rendering through HybridCache, with the key scoped to the current
 * site and the part id. On a cache miss the factory reads only the name, kind and node JSON from
 * the database without tracking, then deserializes the nodes. Each entry carries the part's tag
 * from LayoutPartService.CacheTag, so the service can invalidate it. Node JSON that cannot be
 * parsed is logged and yields null instead of an exception.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.PageBuilder.Domain;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// One layout part — a header or a footer — as cached per site and part id.
/// </summary>
public sealed record CachedLayoutPart(
    string Name,
    Framework.Core.Theming.SiteLayoutPartKind Kind,
    List<PageBuilderNode> Nodes);

public sealed class LayoutPartReader(
    PlatformDbContext dbContext,
    HybridCache cache,
    ISiteContext siteContext,
    ILogger<LayoutPartReader> logger)
{
    /// <summary>
    /// Returns null when the part does not exist or its node JSON is invalid.
    /// </summary>
    public async Task<CachedLayoutPart?> GetAsync(Guid partId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The partId is formatted with "N", 32 hex digits without hyphens, so each id maps to
            // one key form.
            return await cache.GetOrCreateAsync(
                SiteCacheKey.For(siteContext, $"zenvavel:page-builder:layout-part:{partId:N}"),
                (dbContext, partId),
                static async (state, ct) =>
                {
                    // The static factory receives the context and id through the state tuple
                    // instead of capturing them.
                    var row = await state.dbContext.Set<LayoutPart>()
                        .AsNoTracking()
                        .Where(item => item.Id == state.partId)
                        .Select(item => new { item.Name, item.Kind, item.NodesJson })
                        .FirstOrDefaultAsync(ct)
                        .ConfigureAwait(false);

                    if (row is null)
                    {
                        return null;
                    }

                    // JSON that holds only null deserializes to null, which is turned into an
                    // empty node list.
                    var nodes = JsonSerializer.Deserialize(row.NodesJson, PageBuilderJsonContext.Default.ListPageBuilderNode)
                        ?? [];

                    return new CachedLayoutPart(row.Name, row.Kind, nodes);
                },
                null,
                [LayoutPartService.CacheTag(partId)],
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            // A JsonException thrown inside the factory reaches this handler, so one damaged part
            // is skipped instead of failing the whole page.
            logger.LogError(exception, "Layout part {PartId} contains invalid JSON and was skipped.", partId);
            return null;
        }
    }
}
