using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.PageBuilder.Domain;

/// <summary>
/// A reusable shared region around page content (header, footer, aside, or a custom part).
/// Its node tree is stored as JSON in NodesJson.
/// </summary>
[AuditedEntity]
public sealed class LayoutPart : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public required string Name { get; set; }

    /// <summary>
    /// If not set, this holds the enum's zero value.
    /// </summary>
    public SiteLayoutPartKind Kind { get; set; }

    /// <summary>
    /// Starts as "[]", an empty JSON node array, so a newly created part stores an empty tree
    /// rather than null JSON.
    /// </summary>
    public string NodesJson { get; set; } = "[]";

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }
}
