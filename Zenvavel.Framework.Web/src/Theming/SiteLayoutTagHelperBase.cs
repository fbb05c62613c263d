using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.OutputCaching;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Shared rendering path of the header and footer tag helpers. Both tags replace their element
/// and render a chosen part through the <c>LayoutPart</c> view component.
/// </summary>
public abstract class SiteLayoutTagHelperBase : TagHelper
{
    private ISiteLayoutResolver _resolver;
    private IViewComponentHelper _viewComponentHelper;

    /// <summary>Which chrome part this tag renders.</summary>
    protected abstract SiteLayoutPartKind Kind { get; }

    protected SiteLayoutTagHelperBase(ISiteLayoutResolver resolver, IViewComponentHelper viewComponentHelper)
    {
        _resolver = resolver;
        _viewComponentHelper = viewComponentHelper;
    }

    /// <summary><c>hidden</c> — author intent: render nothing here, the page's layout is chrome free. No default chrome either.</summary>
    [HtmlAttributeName("hidden")]
    public bool Hidden { get; set; }

    [HtmlAttributeNotBound]
    [ViewContext]
    public ViewContext ViewContext { get; set; } = default!;

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // The custom tag itself never renders.
        output.TagName = null;

        // Hidden is checked before resolving, so no resolution or cache tag happens for a hidden
        // tag.
        if (Hidden)
        {
            output.SuppressOutput();
            return;
        }

        SiteLayoutResolution resolution = await _resolver.ResolveAsync(Kind, ViewContext.HttpContext.RequestAborted).ConfigureAwait(false);

        if (resolution.PartId is { } partId)
        {
            // The cache tag is added before rendering, so a cached page is tagged with every part
            // it shows and editing that part can evict it.
            TagOutputCache(partId);

            ((IViewContextAware)_viewComponentHelper).Contextualize(ViewContext);
            IHtmlContent markup = await _viewComponentHelper
                .InvokeAsync("LayoutPart", new { partId, kind = Kind })
                .ConfigureAwait(false);

            // Replacing the content drops the theme's inner markup in favour of the part.
            output.Content.SetHtmlContent(markup);
            return;
        }

        if (resolution.SuppressDefault)
        {
            output.SuppressOutput();
        }
        // else: no part and no suppression — the tag disappears and the markup inside it renders.
    }

    private void TagOutputCache(Guid partId)
    {
        IOutputCacheFeature? feature = ViewContext.HttpContext.Features.Get<IOutputCacheFeature>();
        // With no output-cache feature on the request, nothing is tagged.
        feature?.Context.Tags.Add(SiteLayoutCacheTags.Part(partId));
    }
}
