/*
 * Carries a video widget's configuration as an optional JSON string.
 */
namespace Zenvavel.Platform.Features.Widgets.Catalog.Video;

public sealed class VideoWidgetModel
{
    public string? ConfigJson { get; init; }
}
