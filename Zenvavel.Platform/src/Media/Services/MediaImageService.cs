using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.Processing;
using IoPath = System.IO.Path;

namespace Zenvavel.Platform.Features.Media.Services;

/// <summary>
/// Serves recompressed WebP thumbnails of uploaded images at a fixed set of widths. A thumbnail
/// is generated once per file version and kept in storage; only the first frame survives, and
/// the metadata profiles are dropped.
/// </summary>
public sealed class MediaImageService
{
    /// <summary>The only sizes a request may ask for. Everything else is refused, so no caller can
    /// grow the cache without bound by picking widths.</summary>
    private static readonly int[] AllowedWidths = [240, 480, 960];

    /// <summary>
    /// Ensures two concurrent requests for the same missing thumbnail generate it once. Entries are
    /// removed once the generating caller is done.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> GenerationLocks = new();

    public const string ThumbnailContainer = "media-thumbnails";

    private readonly MediaService media;
    private readonly IFileStorage storage;
    private readonly IOptions<MediaOptions> options;

    public MediaImageService(MediaService media, IFileStorage storage, IOptions<MediaOptions> options)
    {
        this.media = media;
        this.storage = storage;
        this.options = options;
    }

    /// <summary>
    /// Returns a webp thumbnail fitting within <paramref name="requestedWidth"/> pixels. The
    /// version identifies the file's content, so a changed file yields a different version.
    /// </summary>
    public async Task<(Stream Content, string ContentType, string Version)?> OpenThumbnailAsync(
        Guid id, int requestedWidth, CancellationToken cancellationToken = default)
    {
        // FirstOrDefault yields 0 when the width is not listed, and 0 is never an allowed width,
        // so zero doubles as the refusal signal.
        var width = AllowedWidths.FirstOrDefault(item => item == requestedWidth);
        if (width == 0)
        {
            return null;
        }

        var file = await media.OpenAsync(id, cancellationToken).ConfigureAwait(false);
        if (file is null)
        {
            return null;
        }

        var original = file.Value.Content;
        if (!file.Value.File.ContentType.StartsWith("image/", StringComparison.Ordinal))
        {
            await original.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        // The version prefers the content hash, then the storage modification time in hex ticks,
        // then the id itself; with only the id, a changed file keeps the same version and the old
        // thumbnail is served.
        var version = file.Value.File.ContentHash
                      ?? file.Value.File.StorageModifiedOnUtc?.UtcTicks.ToString("X", CultureInfo.InvariantCulture)
                      ?? file.Value.File.Id.ToString("N");
        // The name carries id, version and width, so each file version and size gets its own
        // stored thumbnail and an older one is simply never asked for again.
        var thumbnailName = $"{file.Value.File.Id:N}-{version}-{width}.webp";
        var cached = await storage.OpenReadAsync(ThumbnailContainer, thumbnailName, cancellationToken).ConfigureAwait(false);
        if (cached is not null)
        {
            await original.DisposeAsync().ConfigureAwait(false);
            return (cached, "image/webp", version);
        }

        // Every path after this point either hands the original to the decoder or disposes it, so
        // the stream opened above is never left open.
        var gate = GenerationLocks.GetOrAdd(thumbnailName, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate: a caller that waited while another generated this
            // thumbnail finds it stored and returns without decoding.
            cached = await storage.OpenReadAsync(ThumbnailContainer, thumbnailName, cancellationToken).ConfigureAwait(false);
            if (cached is not null)
            {
                await original.DisposeAsync().ConfigureAwait(false);
                return (cached, "image/webp", version);
            }

            await using (original.ConfigureAwait(false))
            using (var image = await Image.LoadAsync(original, cancellationToken).ConfigureAwait(false))
            {
                // A thumbnail is one still: every frame beyond the first is dropped before the
                // image is resized.
                while (image.Frames.Count > 1)
                {
                    image.Frames.RemoveFrame(1);
                }

                // AutoOrient runs before the EXIF profile is cleared, since it reads the
                // orientation from that profile; ResizeMode.Max fits the longer side to the width
                // and keeps the aspect ratio, so a 3000x1500 image at 480 becomes 480x240.
                image.Mutate(context => context.AutoOrient()
                    .Resize(new ResizeOptions
                    {
                        Mode = ResizeMode.Max,
                        Size = new Size(width, width)
                    }));
                image.Metadata.ExifProfile = null;
                image.Metadata.XmpProfile = null;
                image.Metadata.IccProfile = null;

                // Decoding and re-encoding is what scrubs the container: only pixels survive it, so
                // whatever arrived alongside them — metadata, an appended payload — is gone.
                await using var output = new MemoryStream();
                await image.SaveAsWebpAsync(
                    output,
                    new WebpEncoder { Quality = options.Value.ThumbnailQuality },
                    cancellationToken).ConfigureAwait(false);
                // The encoder leaves the position at the end; without rewinding, storage would
                // read nothing.
                output.Position = 0;
                await storage.SaveAsync(ThumbnailContainer, thumbnailName, output, cancellationToken).ConfigureAwait(false);
            }

            // The caller gets a fresh read stream from storage rather than the memory buffer,
            // which is disposed at the end of the block above.
            var saved = await storage.OpenReadAsync(ThumbnailContainer, thumbnailName, cancellationToken).ConfigureAwait(false);
            return saved is null ? null : (saved, "image/webp", version);
        }
        finally
        {
            gate.Release();
            // Removes the entry only if it still maps to this gate, so a semaphore another caller
            // has since added is left in place.
            GenerationLocks.TryRemove(new KeyValuePair<string, SemaphoreSlim>(thumbnailName, gate));
        }
    }

}
