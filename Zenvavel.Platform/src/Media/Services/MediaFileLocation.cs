using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// A stored file and the site whose library holds it.
/// </summary>
public sealed record MediaFileLocation(MediaFile File, int OwnerSiteId);

/// <summary>
/// The current site's media library and nothing else: one volume under the Persian alias,
/// without a URL prefix and with every change allowed.
/// </summary>
internal sealed class SiteMediaLibraryLayout : IMediaLibraryLayout
{
    /// <summary>The name the library is shown under.</summary>
    public const string DefaultAlias = "رسانه\u200Cها";

    private readonly Framework.Core.Abstractions.ISiteContext site;
    public SiteMediaLibraryLayout(Framework.Core.Abstractions.ISiteContext site) => this.site = site;

    public ValueTask<IReadOnlyList<MediaLibraryVolume>> GetVolumesAsync(CancellationToken cancellationToken = default)
    {
        // A single volume allowing change and removal means AreUnrestricted holds, so every
        // command passes without any hash being checked.
        return ValueTask.FromResult<IReadOnlyList<MediaLibraryVolume>>([new MediaLibraryVolume(site.SiteId, DefaultAlias, string.Empty, true, true)]);
    }

    // No other library exists here, so no site's root is held to a fixed one.
    public string? StorageRootOf(int ownerSiteId) => null;

    public ValueTask<MediaFileLocation?> LocateElsewhereAsync(
        Guid id,
        CancellationToken cancellationToken = default) => ValueTask.FromResult<MediaFileLocation?>(null);
}
