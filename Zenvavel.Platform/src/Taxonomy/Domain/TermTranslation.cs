/*
 * Stores a term's name, slug, optional description and SEO data for one culture; the menu provider
 * selects these rows by Culture.
 */
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Taxonomy.Domain;

[SiteSharedPool("taxonomy")]
public sealed class TermTranslation : Entity, ISiteScoped
{
    public Guid TermId { get; set; }

    public Guid LanguageId { get; set; }

    public required string Culture { get; set; }

    public required string Name { get; set; }

    public required string Slug { get; set; }

    public string? Description { get; set; }

    public SeoMetadata Seo { get; set; } = new();
}
