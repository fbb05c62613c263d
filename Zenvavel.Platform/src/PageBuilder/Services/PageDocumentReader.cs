/*
 * Loads a published page-builder version through a site-scoped hybrid cache. It turns the stored
 * JSON snapshot into a document paired with a cacheability flag and a set of invalidation tags. On
 * a cache miss, the factory reads the snapshot from the revision store and deserializes it. It
 * then walks every node depth-first to collect tags and decide whether the page may be cached. The
 * cache entry itself is tagged with the page id.
 */
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Revisions;
using Zenvavel.Framework.Web.Widgets;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

public sealed class PageDocumentReader(IContentRevisionStore revisions, HybridCache cache, WidgetSettingsCodec settingsCodec, ISiteContext siteContext, ILogger<PageDocumentReader> logger)
{
    /// <summary>
    /// Returns null when the version has no snapshot, when the snapshot deserializes to null, or
    /// when the snapshot JSON is malformed. The cache key depends only on the version id, so pageId
    /// only affects tags.
    /// </summary>
    public async Task<CachedPageBuilderDocument?> GetAsync(Guid versionId, Guid pageId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await cache.GetOrCreateAsync(
                SiteCacheKey.For(siteContext, $"zenvavel:page-builder:version:{versionId:N}"),
                (Store: revisions, Settings: settingsCodec, VersionId: versionId, PageId: pageId),
                static async (state, ct) =>
                {
                    var snapshot = await state.Store.GetSnapshotJsonAsync(state.VersionId, ct).ConfigureAwait(false);
                    if (snapshot is null)
                        return null;
                    var document = System.Text.Json.JsonSerializer.Deserialize(snapshot, PageBuilderJsonContext.Default.PageBuilderDocument);
                    if (document is null)
                        return null;
                    var tags = new HashSet<string>(StringComparer.Ordinal) { $"page:{state.PageId}" };
                    var cacheable = true;
                    foreach (var node in Walk(document.Nodes))
                    {
                        // A block reference always marks the page non-cacheable, and adds a
                        // block:{id} tag when it names a block.
                        if (node.Type == "blockRef")
                        {
                            cacheable = false;
                            if (node.BlockId is { } blockId)
                                tags.Add($"block:{blockId}");
                            continue;
                        }
                        if (node.Type != "widget" || node.WidgetName is null)
                            continue;
                        var descriptor = state.Settings.Find(node.WidgetName);
                        // An unknown widget name, or a widget whose policy forbids caching, makes
                        // the whole page non-cacheable; once cleared, the flag is never set back
                        // to true.
                        if (descriptor is null || !descriptor.CachePolicy.IsCacheable)
                        {
                            cacheable = false;
                            continue;
                        }
                        tags.Add("widget-type:" + descriptor.Name);
                        // Malformed settings are caught per widget, so one bad widget only
                        // disables caching instead of failing the whole page.
                        try
                        {
                            var instance = state.Settings.Deserialize(descriptor, node.Settings);
                            tags.UnionWith(state.Settings.GetCacheTags(descriptor, instance));
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            cacheable = false;
                        }
                    }
                    return new CachedPageBuilderDocument(document, cacheable, tags.ToArray());
                },
                tags: [$"page:{pageId}"],
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (System.Text.Json.JsonException exception)
        {
            // A JsonException from deserializing the snapshot escapes the cache factory and lands
            // here, so the version is logged and treated as missing.
            logger.LogError(exception, "Published page-builder version {VersionId} contains invalid JSON.", versionId);
            return null;
        }
    }

    /// <summary>
    /// Yields nodes depth-first in pre-order: for [A with child B, C] the order is A, B, C.
    /// </summary>
    private static IEnumerable<PageBuilderNode> Walk(IEnumerable<PageBuilderNode> nodes)
    {
        foreach (var node in nodes)
        {
            yield return node;
            foreach (var child in Walk(node.Children))
                yield return child;
        }
    }
}
