/*
 * Holds one culture's version of a post: PostId links it to the language-independent Post,
 * LanguageId and Culture name its language, and Seo starts as a new SeoMetadata instance.
 */
using System;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Seo;

namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>Site-scoped culture-specific content, slug and SEO.</summary>
public sealed class PostTranslation : Entity, ISiteScoped
{
    public Guid PostId { get; set; }
    public Guid LanguageId { get; set; }

    /// <summary>BCP 47.</summary>
    public required string Culture { get; set; }

    public required string Title { get; set; }
    public required string Slug { get; set; }
    public string? Body { get; set; }
    public string? Excerpt { get; set; }

    public SeoMetadata Seo { get; set; } = new();
}
