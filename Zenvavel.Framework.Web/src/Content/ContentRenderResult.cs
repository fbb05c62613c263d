namespace Zenvavel.Framework.Web.Content;

/// <summary>What a content handler built: the view to render, its model and how the page may be cached.</summary>
public sealed record ContentRenderResult(string ViewName, object Model, ContentCacheProfile? CacheProfile)
{
    /// <summary>The same profile as <see cref="CacheProfile"/>, under the name the controllers read.</summary>
    public ContentCacheProfile? Cache => CacheProfile;
}

/// <summary>Whether the rendered page may be stored in the output cache, and the tags that evict it.</summary>
public sealed record ContentCacheProfile(bool IsCacheable, IReadOnlyCollection<string> Tags);

/// <summary>The front page or posts page being built: its title (null keeps the source's own) and canonical path.</summary>
public sealed record FrontPageRenderContext(string? PageTitle, string? CanonicalPath)
{
    /// <summary>The same title as <see cref="PageTitle"/>, under the name the sources read.</summary>
    public string? Title => PageTitle;
}

/// <summary>A stored redirect that matched the requested path.</summary>
public sealed record RedirectMatch(string ToPath, bool IsPermanent, bool PreserveQueryString);
