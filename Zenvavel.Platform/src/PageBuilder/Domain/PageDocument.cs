using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Domain;

/// <summary>
/// The head row for a Builder document. It is language-bound because Pages and
/// their persisted revisions are translation-bound; the draft and current
/// projection versions stay here while each immutable artifact version belongs
/// to its revision stream.
/// </summary>
[AuditedEntity]
public sealed class PageDocument : Entity, IAuditable, ISiteScoped
{
    /// <summary>
    /// Revision streams identify a document by this type key, so changing it orphans any revisions
    /// already stored under the old value.
    /// </summary>
    public const string RevisionEntityType = "page-document";

    public Guid PageId { get; set; }

    public Guid PageTranslationId { get; set; }

    /// <summary>
    /// Null until a draft exists; it and the published pointer may name different versions.
    /// </summary>
    public Guid? CurrentDraftVersionId { get; set; }

    public Guid? CurrentPublishedVersionId { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    /// <summary>
    /// The database assigns this token; a save whose value no longer matches fails instead of
    /// overwriting a concurrent change.
    /// </summary>
    public byte[] RowVersion { get; set; } = [];
}
