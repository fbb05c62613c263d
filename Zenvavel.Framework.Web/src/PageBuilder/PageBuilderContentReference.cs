namespace Zenvavel.Framework.Web.PageBuilder;

/// <summary>A content reference paired with the cache tags of everything it embeds.</summary>
/// <param name="VersionId">The pinned version.</param>
/// <param name="IsFullyCacheable">False while any embedded widget opts out of caching.</param>
/// <param name="CacheTags">The tag set for the nearest enclosing Output Cache store.</param>
public sealed record PageBuilderContentReference(
    Guid VersionId,
    bool IsFullyCacheable,
    IReadOnlyList<string> CacheTags);
