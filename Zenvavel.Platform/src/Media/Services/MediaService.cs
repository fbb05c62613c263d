using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Imaging;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Storage;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Media.Domain;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// The media library's files: checks what an upload really is, and opens stored files by id or by
/// their library path. A file's bytes live under its owning site's media root, at its storage name.
/// </summary>
public sealed class MediaService
{
    /// <summary>Extensions (with the dot) the library takes, and the content type each must really be.</summary>
    public static readonly IReadOnlyDictionary<string, string> AllowedContentTypes =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".gif"] = "image/gif",
            [".webp"] = "image/webp",
            [".pdf"] = "application/pdf",
            [".mp4"] = "video/mp4",
        };

    private readonly PlatformDbContext dbContext;
    private readonly IMediaLibraryLayout layout;
    private readonly IOptions<FileSystemStorageOptions> storageOptions;
    private readonly IStorageRootResolver storageRoots;
    private readonly IImageProcessor images;
    private readonly IOptions<MediaOptions> mediaOptions;

    public MediaService(
        PlatformDbContext dbContext,
        IMediaLibraryLayout layout,
        IOptions<FileSystemStorageOptions> storageOptions,
        IStorageRootResolver storageRoots,
        IImageProcessor images,
        IOptions<MediaOptions> mediaOptions)
    {
        this.dbContext = dbContext;
        this.layout = layout;
        this.storageOptions = storageOptions;
        this.storageRoots = storageRoots;
        this.images = images;
        this.mediaOptions = mediaOptions;
    }

    public MediaOptions Options => mediaOptions.Value;

    /// <summary>
    /// A stored name as a clean relative path with '/' separators, or null when it is empty,
    /// rooted, or climbs out of its root through "." or ".." segments.
    /// </summary>
    public static string? NormalizeStorageName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var path = value.Trim().Replace('\\', '/');
        if (path.StartsWith('/') || Path.IsPathRooted(path))
        {
            return null;
        }

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".." || segment.Any(char.IsControl)))
        {
            return null;
        }

        return string.Join('/', segments);
    }

    /// <summary>
    /// Checks an upload against the library's rules: an allowed extension whose real content (read
    /// from its first bytes) is the type the extension names, within the size limit, and for
    /// images within the pixel limit. The stream is read from its start.
    /// </summary>
    public async Task<Result<MediaFileInspection>> InspectAsync(string? fileName, long length, Stream content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        var extension = Path.GetExtension(fileName ?? string.Empty);
        if (!AllowedContentTypes.TryGetValue(extension, out var expected))
        {
            return Failure("media.type_not_allowed", "این نوع فایل پذیرفته نمی‌شود.");
        }

        var limit = expected.StartsWith("video/", StringComparison.Ordinal) ? Options.MaxVideoFileSizeBytes : Options.MaxFileSizeBytes;
        if (length <= 0 || length > limit)
        {
            return Failure("media.size", "حجم فایل مجاز نیست.");
        }

        if (!content.CanSeek)
        {
            var buffered = new MemoryStream();
            await content.CopyToAsync(buffered, cancellationToken).ConfigureAwait(false);
            content = buffered;
        }

        content.Position = 0;
        var header = new byte[16];
        var read = await content.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        content.Position = 0;
        var detected = Detect(header.AsSpan(0, read));
        if (!string.Equals(detected, expected, StringComparison.Ordinal))
        {
            return Failure("media.content_mismatch", "محتوای فایل با پسوند آن هم‌خوانی ندارد.");
        }

        if (!detected.StartsWith("image/", StringComparison.Ordinal))
        {
            return Result.Success(new MediaFileInspection(detected, length, null, null));
        }

        var info = await images.ReadInfoAsync(content, cancellationToken).ConfigureAwait(false);
        content.Position = 0;
        if (info.IsFailure)
        {
            return Result.Failure<MediaFileInspection>(info.Error);
        }

        return info.Value.PixelCount > Options.MaxImagePixels
            ? Failure("media.pixels", "ابعاد تصویر بیش از حد مجاز است.")
            : Result.Success(new MediaFileInspection(detected, length, info.Value.Width, info.Value.Height));
    }

    /// <summary>
    /// Opens a file by id: a row of the current site's library, else one another volume holds.
    /// Null when no row is found or its bytes are gone. The caller owns the stream.
    /// </summary>
    public async Task<(MediaFile File, Stream Content)?> OpenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var row = await dbContext.Set<MediaFile>()
            .AsNoTracking()
            .Where(item => item.Id == id)
            .Select(item => new { File = item, SiteId = EF.Property<int>(item, ISiteScoped.SiteId) })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (row is not null)
        {
            return Open(row.File, row.SiteId);
        }

        var elsewhere = await layout.LocateElsewhereAsync(id, cancellationToken).ConfigureAwait(false);
        return elsewhere is null || elsewhere.File.IsDeleted ? null : Open(elsewhere.File, elsewhere.OwnerSiteId);
    }

    /// <summary>
    /// Opens a file by its library path as the browser links it: the volume prefix, if any, then
    /// the storage name within that volume's site.
    /// </summary>
    public async Task<(MediaFile File, Stream Content)?> OpenByStorageNameAsync(string path, CancellationToken cancellationToken = default)
    {
        var volumes = await layout.GetVolumesAsync(cancellationToken).ConfigureAwait(false);
        var split = MediaLibraryPaths.Split(volumes, path ?? string.Empty);
        var storageName = NormalizeStorageName(split?.Path);
        if (split is null || storageName is null)
        {
            return null;
        }

        var owner = split.Value.Volume.OwnerSiteId;
        var file = await dbContext.Set<MediaFile>()
            .AcrossSites()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => EF.Property<int>(item, ISiteScoped.SiteId) == owner && item.StorageName == storageName, cancellationToken)
            .ConfigureAwait(false);
        return file is null ? null : Open(file, owner);
    }

    private (MediaFile File, Stream Content)? Open(MediaFile file, int ownerSiteId)
    {
        var storageName = NormalizeStorageName(file.StorageName);
        if (storageName is null)
        {
            return null;
        }

        var root = Path.GetFullPath(Path.Combine(
            layout.StorageRootOf(ownerSiteId) ?? FileSystemStorageRoots.SiteRoot(storageOptions.Value, storageRoots),
            "media"));
        var fullPath = Path.GetFullPath(Path.Combine(root, storageName.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullPath))
        {
            return null;
        }

        return (file, new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true));
    }

    /// <summary>The content type the first bytes announce, or an empty string for none the library takes.</summary>
    private static string Detect(ReadOnlySpan<byte> header)
    {
        if (header.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])) return "image/jpeg";
        if (header.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A])) return "image/png";
        if (header.StartsWith("GIF87a"u8) || header.StartsWith("GIF89a"u8)) return "image/gif";
        if (header.Length >= 12 && header.StartsWith("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8)) return "image/webp";
        if (header.StartsWith("%PDF-"u8)) return "application/pdf";
        if (header.Length >= 8 && header[4..8].SequenceEqual("ftyp"u8)) return "video/mp4";
        return string.Empty;
    }

    private static Result<MediaFileInspection> Failure(string code, string message)
        => Result.Failure<MediaFileInspection>(new Error(code, message));
}
