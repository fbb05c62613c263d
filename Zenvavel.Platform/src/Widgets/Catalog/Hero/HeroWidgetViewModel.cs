/*
 * Pairs the hero settings with the resolved image asset, which can be null.
 */
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Hero;

public sealed record HeroWidgetViewModel(HeroSettings Settings, WidgetMediaAsset? Asset);
