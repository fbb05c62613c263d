using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.SiteLogo;

/// <summary>
/// Renders the site logo: an image from the media library beside the site's
/// name. The image asset is resolved through the registered
/// <see cref="IWidgetMediaProvider"/>.
/// </summary>
[ViewComponent(Name = "site-logo")]
[Widget(
    "siteLogo",
    DisplayName = "نشان و نام سایت",
    Category = "site",
    Icon = "ri-shield-star-line",
    SettingsType = typeof(SiteLogoSettings),
    SettingsProcessorType = typeof(Features.Widgets.Services.SiteLogoSettingsProcessor),
    IsCacheable = true)]
public sealed class SiteLogoViewComponent : ViewComponent
{
    /// <summary>
    /// Several providers may be registered; only the first is used.
    /// </summary>
    private readonly IEnumerable<IWidgetMediaProvider> _providers;

    public SiteLogoViewComponent(IEnumerable<IWidgetMediaProvider> providers)
        => _providers = providers;

    public async Task<IViewComponentResult> InvokeAsync(SiteLogoSettings settings)
    {
        // Throws before any lookup, so a missing model fails loudly instead of rendering an empty
        // logo.
        ArgumentNullException.ThrowIfNull(settings);

        // With no provider, or no MediaId, Asset stays null and the view falls back to text.
        var provider = _providers.FirstOrDefault();
        // The lookup honours request cancellation, so an aborted request stops waiting for the
        // asset.
        var asset = provider is null || settings.MediaId is not Guid id
            ? null
            : await provider.FindAsync(id, HttpContext.RequestAborted);

        return View(new SiteLogoViewModel(settings, asset));
    }
}

/// <summary>
/// What the logo view renders: the settings, plus the resolved media asset,
/// if any.
/// </summary>
public sealed record SiteLogoViewModel(SiteLogoSettings Settings, WidgetMediaAsset? Asset);
