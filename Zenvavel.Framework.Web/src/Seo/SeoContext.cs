/*
 * Carries the page-level SEO values behind ISeoContext as plain settable properties with no
 * validation of their own, and the two list properties start empty rather than null.
 */
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Framework.Web.Seo;

internal sealed class SeoContext : ISeoContext
{
    public string? Title { get; set; }

    public SeoMetadata? Metadata { get; set; }

    public SeoDocumentType DocumentType { get; set; }

    public SeoTitleTemplateKind TitleTemplate { get; set; }

    public string? CanonicalPath { get; set; }

    public string? DescriptionFallback { get; set; }

    public SeoArticleData? Article { get; set; }

    public string? ImageUrl { get; set; }

    public string? ImageAlt { get; set; }

    public string? PreviousPath { get; set; }

    public string? NextPath { get; set; }

    public IReadOnlyList<SeoAlternateLink> Alternates { get; set; } = [];

    public IReadOnlyList<SeoBreadcrumb> Breadcrumbs { get; set; } = [];

    /// <summary>
    /// No setter: callers add items to the list each instance creates, while Alternates and
    /// Breadcrumbs are replaced whole.
    /// </summary>
    public IList<object> StructuredData { get; } = [];
}
