using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Renders the site footer where the theme places it — the chosen part, else the default
/// part, else the markup inside the tag.
/// </summary>
[HtmlTargetElement("zenvavel-footer", TagStructure = TagStructure.NormalOrSelfClosing)]
public sealed class SiteFooterTagHelper : SiteLayoutTagHelperBase
{
    /// <summary>
    /// Passes the resolver and view component helper to the base, which does all the rendering.
    /// </summary>
    public SiteFooterTagHelper(ISiteLayoutResolver resolver, IViewComponentHelper viewComponentHelper)
        : base(resolver, viewComponentHelper)
    {
    }

    /// <summary>
    /// Makes this tag resolve and render the footer choice.
    /// </summary>
    protected override SiteLayoutPartKind Kind => SiteLayoutPartKind.Footer;
}
