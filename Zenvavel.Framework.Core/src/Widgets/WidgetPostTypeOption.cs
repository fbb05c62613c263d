namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A public post type a post widget can be limited to.</summary>
public sealed record WidgetPostTypeOption(string SystemName, string DisplayName, string ArchiveUrl);
