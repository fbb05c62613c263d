using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Domain;

/// <summary>
/// A reusable region: header, footer, or a page's content chrome. NodesJson
/// holds the region's root Nodes exactly as it holds a document's.
/// </summary>
[AuditedEntity]
public sealed class Template : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public required string Name { get; set; }
    /// <summary>
    /// Only these three values are expected; nothing here enforces them, so callers must check.
    /// </summary>
    public required string Kind { get; set; } // header | footer | content
    /// <summary>
    /// Defaults to an empty node array, so a new template parses as a region with no nodes.
    /// </summary>
    public string NodesJson { get; set; } = "[]";
    public DateTimeOffset CreatedOnUtc { get; set; }
    public Guid? CreatedById { get; set; }
    public DateTimeOffset? ModifiedOnUtc { get; set; }
    public Guid? ModifiedById { get; set; }
    /// <summary>
    /// Deleted templates keep their row; DeletedOnUtc records when the flag was set.
    /// </summary>
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedOnUtc { get; set; }
}
