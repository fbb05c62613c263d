using System.Collections.Generic;
using System.Linq;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Typography;
using Zenvavel.Platform.Features.PageBuilder.Models;
using Zenvavel.Platform.Features.PageBuilder.Settings;
namespace Zenvavel.Platform.Features.PageBuilder.Services;
/// <summary>
/// Compiles a page's builder tree to responsive CSS with the inline-free style compiler, sizing
/// the breakpoint tiers from the editable <see cref="SiteStyleSettings"/>.
/// </summary>
public sealed class PageBuilderCssCompiler
{
    private readonly ISettingsService _settings;
    private readonly IFontFamilyRegistry _fonts;

    public PageBuilderCssCompiler(ISettingsService settings, IFontFamilyRegistry fonts)
    {
        _settings = settings;
        _fonts = fonts;
    }

    public async Task<string> BuildAsync(IEnumerable<PageBuilderNode> nodes, CancellationToken cancellationToken = default)
    {
        var site = await _settings.GetAsync<SiteStyleSettings>(cancellationToken).ConfigureAwait(false);
        // Tablet and mobile tier widths are read from the site settings on every build, so the
        // settings must be saved before a compile picks them up.
        return PageBuilderStyles.BuildCss(nodes, _fonts, new PageBuilderBreakpoints(site.TabletBreakpointPx, site.MobileBreakpointPx));
    }
}
