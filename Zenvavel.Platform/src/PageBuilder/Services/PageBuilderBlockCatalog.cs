/*
 * Adapts BlockService's block list into page-builder options for the admin panel. Each block
 * becomes one option carrying its id and name, in the order BlockService returns them.
 */
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Features.PageBuilder.Models;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

/// <summary>
/// پیاده‌سازی <see cref="IPageBuilderBlockCatalog"/> برای پنل مدیریت: یک
/// <see cref="PageBuilderBlockOption"/> از
/// <see cref="BlockListItem"/>.
/// </summary>
internal sealed class PageBuilderBlockCatalog(BlockService blocks) : IPageBuilderBlockCatalog
{
    public async Task<IReadOnlyList<PageBuilderBlockOption>> ListBlocksAsync(CancellationToken cancellationToken = default)
    {
        System.Collections.Generic.IReadOnlyList<BlockListItem> list = await blocks
            .GetBlocksAsync(cancellationToken)
            .ConfigureAwait(false);
        var result = new System.Collections.Generic.List<PageBuilderBlockOption>();
        result.AddRange(list.Select(block => new PageBuilderBlockOption(block.Id, block.Name)));
        // Returned as a read-only wrapper, so callers cannot add or remove options.
        return result.AsReadOnly();
    }
}
