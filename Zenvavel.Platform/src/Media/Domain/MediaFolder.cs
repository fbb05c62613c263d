using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Media.Domain;

/// <summary>Virtual folder in the media library tree.</summary>
[SiteSharedPool("media")]
public sealed class MediaFolder : Entity, IAuditable, ISiteScoped
{
    /// <summary>
    /// A null ParentId places the folder at the top of the tree.
    /// </summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// Folder names are stored with a 128-character limit by the table mapping.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>Root-relative folder prefix for shared blob keys (null for root folder rows).</summary>
    public string? StoragePath { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
