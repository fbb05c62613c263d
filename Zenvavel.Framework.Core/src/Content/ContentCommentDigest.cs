namespace Zenvavel.Framework.Core.Content;

/// <summary>An approved comment in short, for listings of recent comments.</summary>
public sealed record ContentCommentDigest(
    Guid Id,
    Guid ContentId,
    Guid? ParentId,
    Guid? AuthorUserId,
    string AuthorName,
    string Body,
    DateTimeOffset CreatedOnUtc);
