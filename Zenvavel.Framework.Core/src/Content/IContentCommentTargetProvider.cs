namespace Zenvavel.Framework.Core.Content;

/// <summary>Makes one content type (post, page, ...) commentable.</summary>
public interface IContentCommentTargetProvider
{
    string ContentType { get; }

    Task<ContentCommentTarget?> FindAsync(Guid contentId, string culture, CancellationToken cancellationToken = default);

    /// <summary>Ids that are not found have no entry.</summary>
    Task<IReadOnlyDictionary<Guid, ContentCommentTarget>> FindManyAsync(IReadOnlyCollection<Guid> contentIds, string culture, CancellationToken cancellationToken = default);
}
