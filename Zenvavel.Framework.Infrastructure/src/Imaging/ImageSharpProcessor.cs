using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Imaging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.Metadata.Profiles.Iptc;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ResizeMode = SixLabors.ImageSharp.Processing.ResizeMode;

namespace Zenvavel.Framework.Infrastructure.Imaging;

/// <summary>
/// The ImageSharp-backed implementation of <see cref="IImageProcessor"/>.
/// Images are read into an Rgba32 buffer, auto-oriented, optionally resized, optionally
/// level-adjusted, and re-encoded; a pre-read identification pass rejects declared decompression
/// bombs before any pixel decoding happens.
///
/// Animated input (GIF) is reduced to its first frame, so the output is always a static image.
/// </summary>
internal sealed class ImageSharpProcessor : IImageProcessor
{
    /// <inheritdoc />
    public long MaxPixels => 80_000_000; // a ~9000×9000 ceiling; far past any real asset.

    /// <inheritdoc />
    public async Task<Result<ImageInfo>> ReadInfoAsync(Stream source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        try
        {
            Rewind(source);

            ImageInfo info = Describe(await Image.IdentifyWithFormatAsync(source, cancellationToken).ConfigureAwait(false));
            // Only header dimensions are compared here, so an oversized image is refused without
            // decoding pixels.
            return info.PixelCount > MaxPixels ? Result.Failure<ImageInfo>(ImagingErrors.TooLarge) : Result.Success(info);
        }
        catch (Exception ex) when (IsImageFault(ex))
        {
            return Result.Failure<ImageInfo>(ImagingErrors.NotAnImage);
        }
    }

    /// <inheritdoc />
    public Task<Result<ImageInfo>> SanitizeAsync(
        Stream source, Stream destination, ImageWriteOptions? options = null, CancellationToken cancellationToken = default)
        => RunAsync(source, destination, options ?? new ImageWriteOptions(), _ => {}, cancellationToken);

    /// <inheritdoc />
    public Task<Result<ImageInfo>> ResizeAsync(
        Stream source, Stream destination, ImageResizeRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The product is computed in long because two int sides can overflow int: 50000 × 50000 is
        // 2.5 billion. Requests above MaxPixels are refused before any stream is touched.
        if (request.Width <= 0 || request.Height <= 0 || (long)request.Width * request.Height > MaxPixels)
        {
            return Task.FromResult(Result.Failure<ImageInfo>(ImagingErrors.InvalidRequest));
        }

        var options = new ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(request.Width, request.Height),
            Mode = request.Fit switch
            {
                ImageFitMode.Crop => ResizeMode.Crop,    // fill the box, trim the overflow
                ImageFitMode.Stretch => ResizeMode.Stretch, // fill the box exactly; aspect is not preserved
                _ => ResizeMode.Max,                     // fit inside, preserve aspect — never distorts
            },
        };

        return RunAsync(source, destination, request.Write, c => c.Resize(options), cancellationToken);
    }

    /// <inheritdoc />
    public Task<Result<ImageInfo>> ConvertAsync(
        Stream source, Stream destination, ImageWriteOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        return RunAsync(source, destination, options, _ => {}, cancellationToken);
    }

    /// <inheritdoc />
    public Task<Result<ImageInfo>> ExtractLuminanceAsync(
        Stream source, Stream destination, LuminanceRequest? request = null, CancellationToken cancellationToken = default)
    {
        LuminanceRequest settings = request ?? new LuminanceRequest();

        // BlurRadius 0 means no blur. Softness is the blend weight toward 128, so it must lie in
        // 0..1.
        if (settings.BlurRadius < 0 || settings.Softness is < 0 or > 1)
        {
            return Task.FromResult(Result.Failure<ImageInfo>(ImagingErrors.InvalidRequest));
        }

        return RunAsync(
            source,
            destination,
            settings.Write,
            context =>
            {
                // Grayscale runs first because Level reads only the R channel.
                context.Grayscale();

                if (settings.BlurRadius > 0)
                {
                    context.GaussianBlur(settings.BlurRadius);
                }
            },
            cancellationToken,
            postProcess: image => Level(image, settings));
    }

    // ---------------------------------------------------------------- core

    private async Task<Result<ImageInfo>> RunAsync(
        Stream source, Stream destination, ImageWriteOptions write,
        Action<IImageProcessingContext> mutate, CancellationToken cancellationToken,
        Action<Image<Rgba32>>? postProcess = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // Quality is checked for every format, including PNG, whose encoder never receives it.
        if (write.Quality is < 1 or > 100)
        {
            return Result.Failure<ImageInfo>(ImagingErrors.InvalidRequest);
        }

        try
        {
            Rewind(source);

            ImageInfo probe = Describe(await Image.IdentifyWithFormatAsync(source, cancellationToken).ConfigureAwait(false));
            if (probe.PixelCount > MaxPixels)
            {
                return Result.Failure<ImageInfo>(ImagingErrors.TooLarge);
            }

            // Identify has consumed the header, so the stream is rewound again before the full
            // decode. A non-seekable stream is left where it is.
            Rewind(source);
            (Image<Rgba32> image, IImageFormat decodedFormat) = await Image.LoadWithFormatAsync<Rgba32>(source, cancellationToken).ConfigureAwait(false);
            using var owned = image;

            // Frame sanitization: at most one frame is ever kept, so an animated (GIF) input can't
            // route a multi-frame buffer into the encoder and emit animation. First frame wins.
            while (image.Frames.Count > 1)
            {
                // Removing index 1 repeatedly leaves frame 0 as the only frame.
                image.Frames.RemoveFrame(1);
            }

            image.Mutate(context =>
            {
                // Orientation is applied before the caller's steps, so a resize box or crop
                // matches the displayed orientation. It must also precede metadata stripping,
                // which removes the EXIF tag it reads.
                context.AutoOrient(); // rotation is physical: honour the EXIF tag before anything reads the pixels.
                mutate(context);
            });

            // This runs after the mutate pipeline, so Level sees the grayscale and blurred pixels.
            postProcess?.Invoke(image);

            if (write.StripMetadata)
            {
                image.Metadata.ExifProfile = null;
                image.Metadata.XmpProfile = null;
                image.Metadata.IptcProfile = null;
                image.Metadata.IccProfile = null;
            }

            // An explicit write.Format picks that encoder; otherwise the decoded format is kept where supported.
            IImageEncoder? encoder = ResolveEncoder(write, decodedFormat);
            if (encoder is null)
            {
                return Result.Failure<ImageInfo>(ImagingErrors.UnsupportedFormat);
            }

            await image.SaveAsync(destination, encoder, cancellationToken).ConfigureAwait(false);

            // The format and alpha flag describe the chosen encoder, not the source or the pixel
            // contents.
            return Result.Success(new ImageInfo(image.Width, image.Height, Classify(encoder), HasAlpha(encoder)));
        }
        catch (Exception ex) when (IsImageFault(ex))
        {
            // Malformed or unrecognized input maps to NotAnImage. Other NotSupportedException
            // cases keep their message.
            return Result.Failure<ImageInfo>(ImagingErrors.NotAnImage);
        }
        catch (NotSupportedException ex)
        {
            return Result.Failure<ImageInfo>(ImagingErrors.Failed(ex.Message));
        }
    }

    private static void Level(Image<Rgba32> image, LuminanceRequest request)
    {
        // With neither pivot nor softness requested, both passes are skipped.
        if (!request.PivotToMean && request.Softness <= 0f)
        {
            return;
        }

        // Pass 1: mean luminance of the grayscale image.
        double total = 0;
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                // A row sum cannot overflow long because each channel is at most 255. The running
                // total is a double.
                var sum = 0L;
                for (var x = 0; x < row.Length; x++)
                {
                    sum += row[x].R; // Grayscale mode yields R == G == B; sum any one channel.
                }

                total += sum;
            }
        });

        double pixels = (double)image.Width * image.Height;
        // An image with no pixels takes mean 0, which leaves the scale at 1.
        double mean = pixels > 0 ? total / pixels : 0;

        // Scale toward 128 around that mean; an image already near middle gray is left essentially untouched.
        double scale = request.PivotToMean && mean > 0.5 ? 128.0 / mean : 1.0;
        // Softness is already limited to 0..1 by ExtractLuminanceAsync; the clamp keeps the blend
        // in range for any caller.
        var softness = Math.Clamp(request.Softness, 0f, 1f);
        // When scaling is a no-op and there is no blend, the second pass would rewrite identical
        // pixels.
        if (Math.Abs(scale - 1.0) < 0.0001 && softness <= 0f)
        {
            return;
        }

        // Pass 2: rescale, then blend toward 128 by the softness factor.
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < accessor.Height; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                for (var x = 0; x < row.Length; x++)
                {
                    // For example, R=100 with mean 80 gives scale 1.6; with softness 0.25 that is
                    // 100×1.6×0.75 + 32 = 152. A scaled value can pass 255 (R=200 gives 320),
                    // hence the clamp. Math.Round rounds midpoints to even.
                    var g = (byte)Math.Clamp(Math.Round((row[x].R * scale * (1.0 - softness)) + (128 * softness)), 0, 255);

                    // Alpha is carried through unchanged; only the gray channels are replaced.
                    row[x] = new Rgba32(g, g, g, row[x].A);
                }
            }
        });
    }

    /// <summary>
    /// Keeps the source format for JPEG, PNG and WebP when no format is requested; any other
    /// decoded format is written as WebP.
    /// </summary>
    private static IImageEncoder? ResolveEncoder(ImageWriteOptions write, IImageFormat decoded)
        => (write.Format == ImageFormat.Unknown
            ? (decoded switch
            {
                JpegFormat => ImageFormat.Jpeg,
                PngFormat => ImageFormat.Png,
                WebpFormat => ImageFormat.Webp,
                _ => ImageFormat.Webp, // convert candidate / unrecognized: WebP is the service's target codec.
            })
            : write.Format) switch
        {
            ImageFormat.Jpeg => new JpegEncoder { Quality = write.Quality },
            ImageFormat.Png => new PngEncoder(),
            ImageFormat.Webp => new WebpEncoder { Quality = write.Quality },
            _ => null,
        };

    private static ImageFormat Classify(IImageEncoder encoder) => encoder switch
    {
        JpegEncoder => ImageFormat.Jpeg,
        PngEncoder => ImageFormat.Png,
        WebpEncoder => ImageFormat.Webp,
        _ => ImageFormat.Unknown,
    };

    /// <summary>
    /// This reports whether the output format can carry alpha, not whether any pixel is
    /// transparent.
    /// </summary>
    private static bool HasAlpha(IImageEncoder encoder)
        => encoder is PngEncoder or WebpEncoder;

    private static ImageInfo Describe((IImageInfo? Info, IImageFormat? Format) identified)
    {
        // ImageSharp 2 answers an unrecognized stream with null rather than an exception.
        var info = identified.Info ?? throw new UnknownImageFormatException("Image format not recognized.");

        ImageFormat format = identified.Format switch
        {
            JpegFormat => ImageFormat.Jpeg,
            PngFormat => ImageFormat.Png,
            WebpFormat => ImageFormat.Webp,
            _ => ImageFormat.Unknown,
        };

        // A pixel type with no alpha representation, or none reported, counts as opaque.
        return new ImageInfo(info.Width, info.Height, format, info.PixelType.AlphaRepresentation is not (null or PixelAlphaRepresentation.None));
    }

    private static void Rewind(Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }
    }

    // A malformed or unrecognized buffer must surface as a NotAnImage result, never a stack trace.
    private static bool IsImageFault(Exception exception)
        => exception is UnknownImageFormatException or InvalidImageContentException or ImageFormatException;
}
