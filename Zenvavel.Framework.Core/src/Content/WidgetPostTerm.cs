namespace Zenvavel.Framework.Core.Content;

/// <summary>A term a post is filed under, with its archive URL.</summary>
public sealed record WidgetPostTerm(Guid Id, string Name, string Slug, string Url);
