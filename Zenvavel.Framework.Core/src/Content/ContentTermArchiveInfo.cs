using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Core.Content;

/// <summary>A public term archive: the term, its description, SEO fields and language versions.</summary>
public sealed record ContentTermArchiveInfo(
    ContentTermInfo Term,
    string? Description,
    SeoMetadata Seo,
    IReadOnlyList<SeoAlternateLink> Alternates)
{
    public Guid Id => Term.Id;

    public string Name => Term.Name;

    public string Slug => Term.Slug;

    /// <summary>The terms whose content the archive lists: the term itself unless more are given.</summary>
    public IReadOnlySet<Guid> IncludedTermIds { get; init; } = new HashSet<Guid> { Term.Id };
}
