/*
 * Builds elFinder connectors over the media library volumes for the current request.
 * CreateConnectorAsync has the synchronizer initialize first, then reads the volumes from the
 * layout and turns each one into a file-system root under a request-relative URL. CreatePathReader
 * reuses the same driver construction in read-only form. BuildDriver and VolumeOf share the naming
 * rule in VolumeIdOf, so a hash from the driver maps back to a volume only when the same list, in
 * the same order, is passed to both.
 */
using elFinder.NetCore;
using elFinder.NetCore.Drivers;
using elFinder.NetCore.Drivers.FileSystem;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Zenvavel.Platform.Features.Media.Services;

public sealed class ElFinderService
{
    private readonly MediaLibrarySynchronizer _synchronizer;
    private readonly IMediaLibraryLayout _layout;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IOptions<MediaOptions> _mediaOptions;

    public ElFinderService(
        MediaLibrarySynchronizer synchronizer,
        IMediaLibraryLayout layout,
        IHttpContextAccessor httpContextAccessor,
        IOptions<MediaOptions> options)
    {
        _synchronizer = synchronizer;
        _layout = layout;
        _httpContextAccessor = httpContextAccessor;
        _mediaOptions = options;
    }

    /// <summary>
    /// canWrite controls whether every root is read-only; EnsureInitializedAsync is awaited before
    /// the layout is queried, so the synchronizer is set up before RootPathOf is called for each
    /// volume.
    /// </summary>
    public async Task<Connector> CreateConnectorAsync(
        bool canWrite,
        CancellationToken cancellationToken = default)
    {
        await _synchronizer.EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        var volumes = await _layout.GetVolumesAsync(cancellationToken).ConfigureAwait(false);
        var driver = BuildDriver(volumes, canWrite);
        return new Connector(driver) { MimeDetect = MimeDetectOption.Internal };
    }

    /// <summary>
    /// Creates a read-only path reader over the given volumes, built on
    /// the same driver the browser uses.
    /// </summary>
    public MediaLibraryPathReader CreatePathReader(IReadOnlyList<MediaLibraryVolume> volumes)
        => new(BuildDriver(volumes, canWrite: false));

    /// <summary>
    /// Needs a live HTTP context because both URLs are built from the request's PathBase; outside a
    /// request it throws InvalidOperationException.
    /// </summary>
    private FileSystemDriver BuildDriver(IReadOnlyList<MediaLibraryVolume> volumes, bool canWrite)
    {
        var request = _httpContextAccessor.HttpContext?.Request
                      ?? throw new InvalidOperationException("An active HTTP context is required for elFinder.");
        // With PathBase "/app/" the base is "/app", giving "/app/media/library/" and
        // "/app/admin/media/elfinder/thumb/"; with no PathBase both start at the site root.
        var basePath = request.PathBase.Value?.TrimEnd('/') ?? string.Empty;
        var url = $"{basePath}/media/library/";
        var thumbUrl = $"{basePath}/admin/media/elfinder/thumb/";

        var driver = new FileSystemDriver();
        for (var index = 0; index < volumes.Count; index++)
        {
            var volume = volumes[index];
            // An empty UrlPrefix puts the volume at the library URL itself; a prefix "x" gives
            // ".../media/library/x/".
            var volumeUrl = volume.UrlPrefix.Length == 0 ? url : $"{url}{volume.UrlPrefix}/";
            // Read-only depends only on canWrite, while a volume is locked when it forbids either
            // changing or removing existing entries. The upload cap is the larger of the two size
            // limits, and checked makes a value above int.MaxValue throw OverflowException instead
            // of wrapping.
            var root = new RootVolume(
                _synchronizer.RootPathOf(volume.OwnerSiteId),
                volumeUrl,
                thumbUrl,
                '\0')
            {
                Alias = volume.Alias,
                IsReadOnly = !canWrite,
                IsLocked = !volume.CanChangeExisting || !volume.CanRemoveExisting,
                MaxUploadSize = checked((int)Math.Max(_mediaOptions.Value.MaxFileSizeBytes, _mediaOptions.Value.MaxVideoFileSizeBytes)),
                ThumbnailSize = 240,
                UploadAllow = new[] { "image/jpeg", "image/png", "image/gif", "image/webp", "application/pdf", "video/mp4" },
                UploadDeny = Array.Empty<string>(),
                UploadOrder = new[] { "allow" }
            };

            driver.AddRoot(root);
            // Throws unless the VolumeId seen after AddRoot is v{index+1}_ (v1_ for the first
            // volume), because VolumeOf maps hashes back by exactly that prefix.
            if (!string.Equals(root.VolumeId, VolumeIdOf(index), StringComparison.Ordinal))
            {
                throw new InvalidOperationException($"elFinder named volume {index} '{root.VolumeId}', not '{VolumeIdOf(index)}'.");
            }
        }

        return driver;
    }

    /// <summary>
    /// The volume an elFinder hash belongs to, found through the named
    /// volumes added in <see cref="BuildDriver"/>: each named volume's
    /// hash starts with "v{number}_", numbered from 1 in the order the
    /// volumes were added.
    /// </summary>
    public static MediaLibraryVolume? VolumeOf(IReadOnlyList<MediaLibraryVolume> volumes, string? hash)
    {
        ArgumentNullException.ThrowIfNull(volumes);

        // A null or empty hash belongs to no volume.
        if (string.IsNullOrEmpty(hash))
        {
            return null;
        }

        for (var index = 0; index < volumes.Count; index++)
        {
            // The trailing underscore is part of the match, so hash "v10_abc" does not match "v1_"
            // and is found at index 9; a hash matching no prefix returns null.
            if (hash.StartsWith(VolumeIdOf(index), StringComparison.Ordinal))
            {
                return volumes[index];
            }
        }

        return null;
    }

    private static string VolumeIdOf(int index) => $"v{index + 1}_";
}
