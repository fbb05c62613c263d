namespace Zenvavel.Framework.Core.Seo;

/// <summary>Article facts for Open Graph and structured data.</summary>
public sealed record SeoArticleData(
    DateTimeOffset? PublishedOnUtc,
    DateTimeOffset? ModifiedOnUtc,
    string? AuthorName,
    string? AuthorPath,
    IReadOnlyList<string> Sections,
    IReadOnlyList<string> Keywords);
