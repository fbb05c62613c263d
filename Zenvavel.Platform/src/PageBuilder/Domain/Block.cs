using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Domain;

/// <summary>
/// A reusable page-builder block. The block's entire node tree is serialized into
/// a single NodesJson column. Site-scoped so each site stores its own catalogue.
/// </summary>
[AuditedEntity]
public sealed class Block : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public required string Name { get; set; }

    /// <summary>
    /// Starts as "[]", an empty JSON array, so a new block has an empty node tree instead of a null
    /// column value.
    /// </summary>
    public string NodesJson { get; set; } = "[]";

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }
}
