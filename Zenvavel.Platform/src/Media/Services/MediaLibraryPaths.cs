using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// A library volume as the rule checks need it: the site owning it, the name it is shown under,
/// its URL prefix, and what the current author may do there.
/// </summary>
public sealed record MediaLibraryVolume(
    int OwnerSiteId,
    string Alias,
    string UrlPrefix,
    bool CanChangeExisting,
    bool CanRemoveExisting);

public static class MediaLibraryPaths
{
    /// <summary>
    /// Which volume a path belongs to, and the path left after that volume's prefix. The first
    /// volume whose prefix equals the path's first segment wins; with none fitting, the first
    /// volume without a prefix takes the whole path. <c>null</c> when no volume owns the path.
    /// </summary>
    public static (MediaLibraryVolume Volume, string Path)? Split(IReadOnlyList<MediaLibraryVolume> volumes, string path)
    {
        ArgumentNullException.ThrowIfNull(volumes);
        ArgumentNullException.ThrowIfNull(path);

        // slash != 0 excludes a leading slash, so "/x" never matches a prefix and falls to the
        // unprefixed volume.
        var slash = path.IndexOf('/');
        if (slash != 0)
        {
            var first = slash > 0 ? path[..slash] : path;
            foreach (var volume in volumes)
            {
                // An empty prefix never matches here, so a volume without a prefix takes only
                // paths no prefix claimed; "Docs/a.png" matches a "docs" prefix and leaves
                // "a.png".
                if (volume.UrlPrefix.Length > 0 && string.Equals(volume.UrlPrefix, first, StringComparison.OrdinalIgnoreCase))
                {
                    return (volume, slash > 0 ? path[(slash + 1)..] : string.Empty);
                }
            }
        }

        // Without an unprefixed volume, a path whose first segment matches no prefix belongs to no
        // volume.
        foreach (var volume in volumes)
        {
            if (volume.UrlPrefix.Length == 0)
            {
                return (volume, path);
            }
        }

        return null;
    }
}
