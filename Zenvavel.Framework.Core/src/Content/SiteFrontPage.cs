namespace Zenvavel.Framework.Core.Content;

/// <summary>The site's front-page choice: a mode and, for its mode, the page id or source key.</summary>
public sealed class SiteFrontPage(FrontPageMode mode, Guid? frontPageId = null, string? frontPageSourceKey = null)
{
    /// <summary>The theme's own start page.</summary>
    public static SiteFrontPage ThemeDefault { get; } = new(FrontPageMode.ThemeDefault);

    public FrontPageMode Mode { get; } = mode;

    public Guid? PageId { get; } = frontPageId;

    public string? SourceKey { get; } = frontPageSourceKey;
}
