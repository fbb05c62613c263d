/*
 * Contract that builds a render result for an entity by id, optionally as a preview.
 */
namespace Zenvavel.Framework.Web.Content;

public interface IContentRouteHandler
{
    string EntityType { get; }

    Task<ContentRenderResult> BuildAsync(
        Guid entityId,
        bool preview,
        CancellationToken cancellationToken = default);
}
