/*
 * Renders the figure widget: it looks up the one picked image through the first media provider
 * given and passes the settings, with that asset or null, to the view.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;
using System.ComponentModel;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Figure;

[ViewComponent(Name = "figure")]
[Widget(
	"figure",
	DisplayName = "تصویر با شرح",
	Category = "media",
	Icon = "ri-image-add-line",
	SettingsType = typeof(FigureSettings),
	SettingsProcessorType = typeof(Services.FigureSettingsProcessor),
	IsCacheable = true)]
public sealed class FigureViewComponent : ViewComponent
{
	private readonly IEnumerable<IWidgetMediaProvider> _providers;


	public FigureViewComponent(IEnumerable<IWidgetMediaProvider> providers)
	{
		_providers = providers;
	}


	public async Task<IViewComponentResult> InvokeAsync(FigureSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		var provider = _providers.FirstOrDefault();
		// The lookup runs only when a provider exists and an image is picked; otherwise the view
		// gets a null asset.
		var asset = provider is not null && settings.MediaId is { } id
			? await provider.FindAsync(id)
			: null;

		return View(new FigureViewModel(settings, asset));
	}


}
