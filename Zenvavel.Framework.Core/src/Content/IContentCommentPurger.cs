namespace Zenvavel.Framework.Core.Content;

/// <summary>Deletes the comments of content items that are deleted for good.</summary>
public interface IContentCommentPurger
{
    /// <summary>Returns how many comments were removed.</summary>
    Task<int> PurgeAsync(string contentType, IReadOnlyCollection<Guid> contentIds, CancellationToken cancellationToken = default);
}
