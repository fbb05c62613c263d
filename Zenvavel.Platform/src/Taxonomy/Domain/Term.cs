/*
 * Holds one taxonomy term: its taxonomy and optional parent ids, ordering, default flag and
 * per-culture translations, plus audit and soft-delete fields.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Taxonomy.Domain;

[AuditedEntity]
[SiteSharedPool("taxonomy")]
public sealed class Term : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public Guid TaxonomyId { get; set; }

    /// <summary>
    /// Null marks a top-level term.
    /// </summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// Sorts terms first in the menu provider's queries, before the name.
    /// </summary>
    public int DisplayOrder { get; set; }

    public bool IsDefault { get; set; }

    public ICollection<TermTranslation> Translations { get; set; } = new List<TermTranslation>();

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }
}
