namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// Enumerates the storage volumes a site's media library is striped across.
/// </summary>
/// <remarks>
/// Columns on a media asset store paths *relative* to the volume they live under.
/// The asset model has no column naming a volume, and that is deliberate: the
/// volume is where the file *is*. The cost is that callers which ask about only
/// an asset's row cannot tell which volume holds its bytes, so they ask here.
/// </remarks>
public interface IMediaLibraryLayout
{
    /// <summary>
    /// Gets every volume, the site's *own* folder first.
    /// </summary>
    /// <remarks>
    /// Always returns at least one. A volume that is configured but missing or
    /// read-only is still listed: a row saved while it worked resolves to *that*
    /// entry, and to nothing if it were left out — which is the same outcome as a
    /// file that was never written.
    /// </remarks>
    ValueTask<IReadOnlyList<MediaLibraryVolume>> GetVolumesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the folder a site's own bytes are written under.
    /// </summary>
    string StorageRootOf(int ownerSiteId);

    /// <summary>
    /// Finds which volume holds a file, by asking each one in turn.
    /// </summary>
    /// <remarks>
    /// The deletion path. The row is gone by then, so the path is not there to
    /// choose by; the file is found by *where it is*.
    /// </remarks>
    ValueTask<MediaFileLocation> LocateElsewhereAsync(Guid id, CancellationToken cancellationToken = default);
}
