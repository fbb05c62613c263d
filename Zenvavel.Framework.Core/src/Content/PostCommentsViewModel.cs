namespace Zenvavel.Framework.Core.Content;

/// <summary>A content item's public comment thread: one page of root comments and the form's state.</summary>
public sealed record PostCommentsViewModel
{
    public Guid PostId { get; init; }

    public required string ContentType { get; init; }

    public required string PostUrl { get; init; }

    public required string SubmitUrl { get; init; }

    /// <summary>Whether the current visitor may comment now.</summary>
    public bool CommentsOpen { get; init; }

    /// <summary>Whether guests must give a name and email.</summary>
    public bool RequireIdentityFields { get; init; }

    public bool IsAuthenticated { get; init; }

    /// <summary>How deep replies may nest (1-10).</summary>
    public int ThreadDepth { get; init; }

    public required string Culture { get; init; }

    public int Page { get; init; }

    public int PageSize { get; init; }

    /// <summary>Approved comments, replies included.</summary>
    public int TotalCount { get; init; }

    public int TotalRootCount { get; init; }

    public string? Notice { get; init; }

    public bool NoticeIsError { get; init; }

    public IReadOnlyList<PostCommentPublicItem> Items { get; init; } = [];

    /// <summary>The comment the form replies to, if any.</summary>
    public Guid? ReplyToId { get; init; }

    public string? ReplyToAuthor { get; init; }
}
