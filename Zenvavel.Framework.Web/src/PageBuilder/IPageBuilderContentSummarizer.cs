/*
 * Contract that produces a content summary for one page translation, optionally from preview
 * content.
 */
namespace Zenvavel.Framework.Web.PageBuilder;

public interface IPageBuilderContentSummarizer
{
    Task<PageBuilderContentSummary> SummarizeAsync(
        Guid pageId,
        Guid pageTranslationId,
        bool preview,
        CancellationToken cancellationToken = default);
}
