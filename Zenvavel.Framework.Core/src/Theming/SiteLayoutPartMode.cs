namespace Zenvavel.Framework.Core.Theming;

/// <summary>How a page or post chooses its header or footer.</summary>
public enum SiteLayoutPartMode
{
    /// <summary>The site's default part, or the theme's own markup when there is none.</summary>
    Inherit,

    /// <summary>No header or footer at all.</summary>
    None,

    /// <summary>The part named by the choice's id.</summary>
    Named,
}
