namespace Zenvavel.Framework.Core.Content;

/// <summary>A comment submitted by the current user (or a guest) through an API.</summary>
public sealed record ContentCommentSubmitRequest
{
    public required string ContentType { get; init; }

    public required Guid ContentId { get; init; }

    /// <summary>The comment replied to, if any.</summary>
    public Guid? ParentId { get; init; }

    public required string Body { get; init; }

    /// <summary>The content's culture; null takes the current one.</summary>
    public string? Culture { get; init; }

    public required string IpAddress { get; init; }

    public required string UserAgent { get; init; }
}
