namespace Zenvavel.Framework.Core.Content;

/// <summary>The site's special content pages: the front page and the page that lists posts.</summary>
public sealed record SiteContentPages(SiteFrontPage FrontPage, Guid? PostsPageId)
{
    /// <summary>The theme's start page and no posts page.</summary>
    public static SiteContentPages Default { get; } = new(SiteFrontPage.ThemeDefault, null);
}
