using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.Figure;

/// <summary>
/// What the figure widget's view is rendered with: its settings plus the resolved image, if any.
/// </summary>
/// <param name="Settings">The widget settings as edited in the admin panel.</param>
/// <param name="Asset">The picked image's asset, or <see langword="null"/> when none is picked or it's gone.</param>
public sealed record FigureViewModel(FigureSettings Settings, WidgetMediaAsset? Asset);
