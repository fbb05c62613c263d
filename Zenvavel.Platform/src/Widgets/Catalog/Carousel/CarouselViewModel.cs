using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Carousel;

/// <summary>
/// What the carousel widget's view is rendered with: its settings plus the resolved image of every
/// picked media asset.
/// </summary>
/// <param name="Settings">The widget settings as edited in the admin panel.</param>
/// <param name="Assets">The resolved assets keyed by id; ids with no asset behind them are simply absent.</param>
public sealed record CarouselViewModel(
	CarouselSettings Settings,
	IReadOnlyDictionary<Guid, WidgetMediaAsset> Assets);
