/*
 * Contract that resolves a page builder content reference for one page translation, optionally in
 * preview.
 */
namespace Zenvavel.Framework.Web.PageBuilder;

public interface IPageBuilderContentAccessor
{
    Task<PageBuilderContentReference> ResolveAsync(
        Guid pageId,
        Guid pageTranslationId,
        bool preview,
        CancellationToken cancellationToken = default);
}
