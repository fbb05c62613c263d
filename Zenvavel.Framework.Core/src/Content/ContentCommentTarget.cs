namespace Zenvavel.Framework.Core.Content;

/// <summary>A content item comments can be attached to, as seen in one culture.</summary>
public sealed record ContentCommentTarget(
    Guid ContentId,
    string ContentType,
    string Title,
    string PublicUrl,
    bool AllowComments,
    bool IsPubliclyVisible,
    DateTimeOffset? PublishedOnUtc,
    bool HasTranslation);
