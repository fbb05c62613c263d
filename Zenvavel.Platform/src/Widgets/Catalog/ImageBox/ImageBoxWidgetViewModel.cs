/*
 * Carries the image box settings to the view along with the looked-up media asset, which can be
 * null.
 */
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.ImageBox;

public sealed record ImageBoxWidgetViewModel(
    ImageBoxSettings Settings, WidgetMediaAsset? Asset);
