/*
 * Renders the carousel widget by resolving every picked slide image in one batch through the first
 * media provider given, then handing the settings plus that id-to-asset map to the view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using System.ComponentModel;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Carousel;

[ViewComponent(Name = "carousel")]
[Widget(
	"carousel",
	DisplayName = "اسلایدر / کاروسل",
	Category = "media",
	Icon = "ri-slideshow-3-line",
	SettingsType = typeof(CarouselSettings),
	SettingsProcessorType = typeof(Services.CarouselSettingsProcessor),
	IsCacheable = true)]
public sealed class CarouselViewComponent : ViewComponent
{
	private readonly IEnumerable<IWidgetMediaProvider> _providers;


	public CarouselViewComponent(IEnumerable<IWidgetMediaProvider> providers)
	{
		_providers = providers;
	}


	public async Task<IViewComponentResult> InvokeAsync(CarouselSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		// A null Slides list counts as empty; slides without an image drop out and repeated ids
		// collapse, so an image shared by several slides is fetched once.
		var ids = (settings.Slides ?? [])
			.Select(slide => slide.MediaId)
			.OfType<Guid>()
			.Distinct()
			.ToList();

		var provider = _providers.FirstOrDefault();
		// With no provider or no ids, the lookup is skipped and the view gets an empty map.
		IReadOnlyDictionary<Guid, WidgetMediaAsset> assets = provider is null || ids.Count == 0
			? new Dictionary<Guid, WidgetMediaAsset>()
			: await provider.FindManyAsync(ids);

		return View(new CarouselViewModel(settings, assets));
	}


}
