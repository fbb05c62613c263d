namespace Zenvavel.Framework.Core.Widgets;

/// <summary>An image from the media library as widgets render it.</summary>
public sealed record WidgetMediaAsset(Guid Id, string Url, string FileName, string? AltText, string? Title);
