namespace Zenvavel.Framework.Core.Widgets;

/// <summary>A taxonomy term with its archive URL, published-post count and parent.</summary>
public sealed record WidgetTaxonomyTerm(Guid Id, string Name, string Slug, string Url, int PostCount, Guid? ParentId);
