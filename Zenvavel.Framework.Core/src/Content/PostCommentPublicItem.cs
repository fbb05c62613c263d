namespace Zenvavel.Framework.Core.Content;

/// <summary>An approved comment in a public thread, with its replies.</summary>
public sealed record PostCommentPublicItem
{
    public required Guid Id { get; init; }

    public Guid? ParentId { get; init; }

    public required string AuthorDisplayName { get; init; }

    public string? AuthorUrl { get; init; }

    public required string Body { get; init; }

    public DateTimeOffset CreatedOnUtc { get; init; }

    public IReadOnlyList<PostCommentPublicItem> Children { get; init; } = [];
}
