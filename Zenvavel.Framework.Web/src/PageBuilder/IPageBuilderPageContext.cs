/*
 * Contract for the page data the page builder reads and writes: a check that a translation belongs
 * to a page, page info, the published flag and page settings.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Web.PageBuilder;

public interface IPageBuilderPageContext
{
    Task<bool> TranslationBelongsToPageAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default);

    Task<PageBuilderPageInfo> GetPageAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The published state is set per page, not per translation, because only the page id is
    /// passed.
    /// </summary>
    Task<Result> SetPublishedAsync(
        Guid pageId,
        bool published,
        CancellationToken cancellationToken = default);

    Task<PageBuilderPageSettings> GetPageSettingsAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default);

    Task<Result> SavePageSettingsAsync(
        Guid pageId,
        Guid pageTranslationId,
        PageBuilderPageSettings settings,
        CancellationToken cancellationToken = default);
}
