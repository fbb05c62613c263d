namespace Zenvavel.Framework.Core.Content;

/// <summary>What the site's front page shows.</summary>
public enum FrontPageMode
{
    /// <summary>The theme's own start page.</summary>
    ThemeDefault,

    /// <summary>A published page.</summary>
    Page,

    /// <summary>A listing from a registered front-page source (e.g. the latest posts).</summary>
    Source,
}
