/*
 * Mutable SEO state holding the title, metadata, canonical path, alternates, breadcrumbs, article
 * data, image and paging paths, plus a structured data list. StructuredData alone has no setter,
 * so callers add items to the list rather than replacing it.
 */
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Web.Seo;

public interface ISeoContext
{
    string? Title { get; set; }

    SeoMetadata Metadata { get; set; }

    SeoDocumentType DocumentType { get; set; }

    SeoTitleTemplateKind TitleTemplate { get; set; }

    string? CanonicalPath { get; set; }

    string? DescriptionFallback { get; set; }

    IReadOnlyList<SeoAlternateLink> Alternates { get; set; }

    IReadOnlyList<SeoBreadcrumb> Breadcrumbs { get; set; }

    SeoArticleData? Article { get; set; }

    string? ImageUrl { get; set; }

    string? ImageAlt { get; set; }

    string? PreviousPath { get; set; }

    string? NextPath { get; set; }

    IList<object> StructuredData { get; }

    /// <summary>This request's context, handed to a view model whose view fills it in.</summary>
    ISeoContext Current => this;
}
