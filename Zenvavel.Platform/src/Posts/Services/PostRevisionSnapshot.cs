/*
 * Immutable records holding a versioned copy of a post translation's title, slug, body, excerpt,
 * SEO data, custom fields and term ids.
 */
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Posts.Services;

/// <summary>Versioned revision snapshot for a post translation.</summary>
internal sealed record PostRevisionSnapshot(
    int SchemaVersion,
    Guid PostTranslationId,
    string Title,
    string Slug,
    string Body,
    string Excerpt,
    SeoMetadata Seo,
    IReadOnlyList<SnapshotCustomField> CustomFields,
    IReadOnlyList<Guid> TermIds);

internal sealed record SnapshotCustomField(string Key, string ValueJson);
