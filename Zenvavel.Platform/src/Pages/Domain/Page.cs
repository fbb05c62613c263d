using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.Pages.Domain;

/// <summary>
/// CMS page aggregate root.
///
/// Multilingual layout:
/// - The page owns the structure: status, visibility, author, scheduling, featured media, the
///   template key, the "allow comments" setting, theme composition, metadata, and the audit
///   block + RowVersion.
/// - Translations hold the per-culture content: title, slug, body, SEO.
/// </summary>
[AuditedEntity]
public sealed class Page : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    /// <summary>Route entity type key for pages.</summary>
    public const string RouteEntityType = "page";

    // ---- page structure -----------------------------------------------

    public PageStatus Status { get; set; }
    /// <summary>
    /// Structure shared by every translation: changing visibility or author applies to all cultures
    /// at once.
    /// </summary>
    public PageVisibility Visibility { get; set; }
    public Guid AuthorId { get; set; }
    public Guid? FeaturedMediaId { get; set; }

    /// <summary>Default template key.</summary>
    public string? TemplateKey { get; set; }

    public bool AllowComments { get; set; }

    /// <summary>
    /// Both timestamps are nullable and independent here; nothing in this class keeps them
    /// consistent with Status.
    /// </summary>
    public DateTimeOffset? PublishedOnUtc { get; set; }
    public DateTimeOffset? ScheduledForUtc { get; set; }

    /// <summary>Hashed access password; excluded from auditing.</summary>
    [AuditIgnore]
    public string? PasswordHash { get; set; }

    // ---- tier-2 theme composition -------------------------------------

    /// <summary>True = a fully blank canvas (no header/footer wrapper).</summary>
    public bool UseBlankCanvas { get; set; }

    /// <summary>
    /// Each mode is stored beside its optional part id; a null id is allowed whatever the mode, so
    /// readers must not assume one implies the other.
    /// </summary>
    public SiteLayoutPartMode HeaderMode { get; set; }
    public Guid? HeaderPartId { get; set; }
    public SiteLayoutPartMode FooterMode { get; set; }
    public Guid? FooterPartId { get; set; }

    /// <summary>
    /// Page-level styling and script, shared by every culture; the public view model carries only
    /// version strings for them, not this content.
    /// </summary>
    public string? CustomCss { get; set; }
    public string? CustomJs { get; set; }

    // ---- audit ---------------------------------------------------------

    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedOnUtc { get; set; }

    /// <summary>
    /// Concurrency stamp; restore on the revisions screen carries it back as a string, and it stays
    /// out of the audit trail.
    /// </summary>
    [AuditIgnore]
    public byte[] RowVersion { get; set; } = [];

    // ---- collections ---------------------------------------------------

    public ICollection<PageTranslation> Translations { get; set; } = new List<PageTranslation>();

    /// <summary>
    /// Holds both page-level and translation-specific entries; filter on PageTranslationId to tell
    /// them apart.
    /// </summary>
    public ICollection<PageMetadata> Metadata { get; set; } = new List<PageMetadata>();
}
