using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Renders the site header where the theme places it — the chosen part, else the default
/// part, else the markup inside the tag. The tag itself is replaced:
/// <c>zenvavel-header</c> is a marker, not markup a theme is forced around.
/// </summary>
[HtmlTargetElement("zenvavel-header", TagStructure = TagStructure.NormalOrSelfClosing)]
public sealed class SiteHeaderTagHelper : SiteLayoutTagHelperBase
{
    /// <summary>
    /// Passes the resolver and view component helper to the base, which does all the rendering.
    /// </summary>
    public SiteHeaderTagHelper(ISiteLayoutResolver resolver, IViewComponentHelper viewComponentHelper)
        : base(resolver, viewComponentHelper)
    {
    }

    /// <summary>
    /// Makes this tag resolve and render the header choice.
    /// </summary>
    protected override SiteLayoutPartKind Kind => SiteLayoutPartKind.Header;
}
