namespace Zenvavel.Framework.Core.Widgets;

/// <summary>An author of published posts, with the number of them.</summary>
public sealed record WidgetPostAuthor(Guid Id, string DisplayName, string UserName, string? Url, int PostCount);
