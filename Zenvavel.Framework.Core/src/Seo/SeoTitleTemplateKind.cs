namespace Zenvavel.Framework.Core.Seo;

/// <summary>Which of the site's title templates a page's title is formatted with.</summary>
public enum SeoTitleTemplateKind
{
    /// <summary>The site's default template.</summary>
    Global,
    Home,
    Page,
    Post,
    Archive,
    Content,
}
