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
/// Reads one shared block's node tree through the per-site hybrid cache. Entries carry the
/// "block:{id}" tag that BlockService evicts on every change.
/// </summary>
public sealed class BlockReader(
    PlatformDbContext dbContext,
    HybridCache cache,
    ISiteContext siteContext,
    ILogger<BlockReader> logger)
{
    /// <summary>The block's nodes; a missing block or unreadable JSON gives an empty list.</summary>
    public async Task<IReadOnlyList<PageBuilderNode>> GetNodesAsync(Guid blockId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await cache.GetOrCreateAsync(
                SiteCacheKey.For(siteContext, $"zenvavel:page-builder:block:{blockId:N}"),
                (dbContext, blockId),
                static async (state, ct) =>
                {
                    var json = await state.dbContext.Set<Block>()
                        .AsNoTracking()
                        .Where(item => item.Id == state.blockId)
                        .Select(item => item.NodesJson)
                        .FirstOrDefaultAsync(ct)
                        .ConfigureAwait(false);

                    return json is null
                        ? new List<PageBuilderNode>()
                        : JsonSerializer.Deserialize(json, PageBuilderJsonContext.Default.ListPageBuilderNode) ?? [];
                },
                null,
                [$"block:{blockId}"],
                cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            logger.LogError(exception, "Block {BlockId} contains invalid JSON and was skipped.", blockId);
            return [];
        }
    }
}
