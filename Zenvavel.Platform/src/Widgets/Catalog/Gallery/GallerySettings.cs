/*
 * Defines the gallery widget. Its settings hold an ordered list of media ids plus layout options,
 * and the view component turns those ids into media assets through the first registered media
 * provider before rendering.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Gallery;

public sealed class GallerySettings : IWidgetCacheTags
{
    [Display(Name = "تصاویر")]
    [WidgetField(WidgetFieldKind.MediaMany, Order = 10)]
    public List<Guid> MediaIds { get; set; } = new();

    [Range(2, 6)]
    [Display(Name = "تعداد ستون")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int Columns { get; set; } = 3;

    [Display(Name = "نمایش توضیح تصویر")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowCaptions { get; set; }

    public IReadOnlyList<string> GetCacheTags()
    {
        // Emits one media:{id} tag per stored id, including repeats, so ids [a, b, a] give
        // media:a, media:b, media:a.
        return [.. MediaIds.Select(id => $"media:{id}")];
    }
}

public sealed record GalleryWidgetViewModel(GallerySettings Settings, IReadOnlyList<WidgetMediaAsset> Assets);

[ViewComponent(Name = "gallery")]
[Widget(
    type: "gallery",
    DisplayName = "گالری",
    Category = "media",
    Icon = "ri-gallery-line",
    SettingsType = typeof(GallerySettings),
    IsCacheable = true)]
public sealed class GalleryViewComponent(IEnumerable<IWidgetMediaProvider> providers) : ViewComponent
{
    public async Task<IViewComponentResult> InvokeAsync(GallerySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var provider = providers.FirstOrDefault();
        var assets = new List<WidgetMediaAsset>();
        if (provider is not null)
        {
            // Duplicates are dropped first, so [a, b, a] costs two awaited lookups. Ids the
            // provider cannot find are skipped, and without a provider the view gets an empty
            // list.
            foreach (var id in settings.MediaIds.Distinct())
            {
                var asset = await provider.FindAsync(id);
                if (asset is not null) assets.Add(asset);
            }
        }

        return View(new GalleryWidgetViewModel(settings, assets));
    }
}
