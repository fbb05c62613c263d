/*
 * Contract that publishes a page translation and reports the outcome as a Result, and that
 * invalidates a page by id.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Web.PageBuilder;

public interface IPageBuilderLifecycle
{
    Task<Result> PublishAsync(
        Guid pageId,
        Guid pageTranslationId,
        CancellationToken cancellationToken = default);

    Task InvalidatePageAsync(
        Guid pageId,
        CancellationToken cancellationToken = default);
}
