namespace Zenvavel.Framework.Core.Content;

/// <summary>Approved comments of content items, for the modules that list that content.</summary>
public interface IContentCommentService
{
    /// <summary>Approved comments per item in a culture; items without any have no entry.</summary>
    Task<IReadOnlyDictionary<Guid, int>> CountApprovedAsync(
        string contentType,
        IReadOnlyCollection<Guid> contentIds,
        string culture,
        CancellationToken cancellationToken = default);

    /// <summary>The newest approved comments across the items, newest first.</summary>
    Task<IReadOnlyList<ContentCommentDigest>> FindLatestAsync(
        string contentType,
        IReadOnlyCollection<Guid> contentIds,
        string culture,
        int take = 1,
        CancellationToken cancellationToken = default);
}
