/*
 * Holds a searchable list of post authors, each paired with counts of their posts by status. The
 * list defaults to empty, so it is never null before it is set.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Posts.Models;

public sealed record PostAuthorListItem(
    UserDirectoryEntry Author,
    int All,
    int Published,
    int Draft,
    int PendingReview,
    int Scheduled);

public sealed class PostAuthorsModel
{
    public IReadOnlyList<PostAuthorListItem> Authors { get; init; } = Array.Empty<PostAuthorListItem>();

    public string? Search { get; init; }
}
