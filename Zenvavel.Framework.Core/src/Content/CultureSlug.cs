namespace Zenvavel.Framework.Core.Content;

/// <summary>A content item's public path in one culture.</summary>
public sealed record CultureSlug(string Culture, string Slug);
