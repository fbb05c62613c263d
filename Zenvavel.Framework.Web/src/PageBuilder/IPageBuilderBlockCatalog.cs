/*
 * Contract that asynchronously lists the block options a page builder offers.
 */
namespace Zenvavel.Framework.Web.PageBuilder;

public interface IPageBuilderBlockCatalog
{
    Task<IReadOnlyList<PageBuilderBlockOption>> ListBlocksAsync(
        CancellationToken cancellationToken = default);
}
