namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A menu the menu widget can be pointed at.</summary>
public sealed record WidgetMenuSummary(Guid Id, string Name);
