/*
 * Records that capture one page translation's title, slug, body, SEO metadata and custom fields,
 * with each custom field value held as JSON text.
 */
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Pages.Services;

internal sealed record PageRevisionSnapshot(
    int SchemaVersion,
    Guid PageTranslationId,
    string Title,
    string Slug,
    string Body,
    SeoMetadata Seo,
    IReadOnlyList<PageSnapshotCustomField> CustomFields);

internal sealed record PageSnapshotCustomField(
    string Key,
    string ValueJson);
