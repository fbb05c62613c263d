using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.Posts.Domain;

/// <summary>The language-independent post container (event spine): parts layout, status,
/// dates and author. Translations and metadata hang off it; rows are never physically deleted.</summary>
[AuditedEntity]
public sealed class Post : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    /// <summary>
    /// Defaults to "standard" so posts created without a format still get one.
    /// </summary>
    public string Format { get; set; } = "standard";

    /// <summary>Which registered post type this post is of — e.g. "post", "page" or "product".
    /// Required, no default: a post row can never end up without one.</summary>
    public required string PostType { get; set; }

    public PostStatus Status { get; set; }
    public PostVisibility Visibility { get; set; }
    public Guid AuthorId { get; set; }
    public Guid? FeaturedMediaId { get; set; }

    /// <summary>Route template key, e.g. "post"/"page".</summary>
    public string? TemplateKey { get; set; }

    public bool IsSticky { get; set; }
    /// <summary>
    /// Null until the post is published; ScheduledForUtc holds a future publish time separately.
    /// </summary>
    public DateTimeOffset? PublishedOnUtc { get; set; }
    public DateTimeOffset? ScheduledForUtc { get; set; }
    /// <summary>
    /// New posts accept comments unless turned off.
    /// </summary>
    public bool AllowComments { get; set; } = true;

    /// <summary>
    /// Kept out of audit records so the hash is never copied into the audit trail.
    /// </summary>
    [AuditIgnore] public string? PasswordHash { get; set; }

    public SiteLayoutPartMode HeaderMode { get; set; }
    /// <summary>
    /// Only meaningful for the HeaderMode values that point at a specific layout part; otherwise it
    /// may stay null.
    /// </summary>
    public Guid? HeaderPartId { get; set; }
    public SiteLayoutPartMode FooterMode { get; set; }
    public Guid? FooterPartId { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }

    /// <summary>
    /// Soft delete: rows are flagged rather than removed, so queries must filter on IsDeleted.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedOnUtc { get; set; }
    /// <summary>
    /// Concurrency token; excluded from audit because it changes on every save and carries no
    /// content.
    /// </summary>
    [AuditIgnore] public byte[] RowVersion { get; set; } = [];

    /// <summary>
    /// Initialized empty so code can add translations and metadata without a null check.
    /// </summary>
    public ICollection<PostTranslation> Translations { get; set; } = new List<PostTranslation>();
    public ICollection<PostMetadata> Metadata { get; set; } = new List<PostMetadata>();

    /// <summary>Polymorphic route-entity type for post detail routes.</summary>
    public const string RouteEntityType = "post";
}
