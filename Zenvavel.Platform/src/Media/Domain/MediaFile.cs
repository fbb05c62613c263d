/*
 * Represents one stored binary asset in the media library. It holds the shared storage key, size
 * and pixel dimensions, descriptive text, audit stamps and soft-delete fields. Its attributes mark
 * it as audited and place it in the "media" site shared pool.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Media.Domain;

/// <summary>Binary asset in the media library.</summary>
[AuditedEntity]
[SiteSharedPool("media")]
public sealed class MediaFile : Entity, IAuditable, ISoftDelete, ISiteScoped
{
    public Guid? FolderId { get; set; }

    public required string FileName { get; set; }

    public required string ContentType { get; set; }

    /// <summary>
    /// This is a long, so sizes above int's roughly 2 GB limit still fit.
    /// </summary>
    public long SizeBytes { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    /// <summary>Shared storage key: <c>{nn}/{fileStableId}_{file}</c>.</summary>
    public required string StorageName { get; set; }

    public string? ContentHash { get; set; }

    public DateTimeOffset? StorageModifiedOnUtc { get; set; }

    public string? AltText { get; set; }

    public string? Title { get; set; }

    public string? Caption { get; set; }

    public string? Description { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }

    /// <summary>
    /// Set together with DeletedOnUtc to satisfy ISoftDelete.
    /// </summary>
    public bool IsDeleted { get; set; }

    public DateTimeOffset? DeletedOnUtc { get; set; }
}
