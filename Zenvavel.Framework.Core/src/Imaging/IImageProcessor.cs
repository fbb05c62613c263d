using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Imaging;

/// <summary>
/// Reads, cleans, resizes and re-encodes uploaded images. Every write re-encodes the pixels, so
/// nothing but the image itself survives from the source.
/// </summary>
public interface IImageProcessor
{
    /// <summary>The most pixels an image may declare; larger ones are refused before decoding.</summary>
    long MaxPixels { get; }

    /// <summary>Reads the size and format from the header alone.</summary>
    Task<Result<ImageInfo>> ReadInfoAsync(Stream source, CancellationToken cancellationToken = default);

    /// <summary>Re-encodes the image as it is, in its own format unless told otherwise.</summary>
    Task<Result<ImageInfo>> SanitizeAsync(Stream source, Stream destination, ImageWriteOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<Result<ImageInfo>> ResizeAsync(Stream source, Stream destination, ImageResizeRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>Re-encodes the image in <see cref="ImageWriteOptions.Format"/>.</summary>
    Task<Result<ImageInfo>> ConvertAsync(Stream source, Stream destination, ImageWriteOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>Writes the image's grey luminance, blurred and levelled as <paramref name="request"/> says.</summary>
    Task<Result<ImageInfo>> ExtractLuminanceAsync(Stream source, Stream destination, LuminanceRequest? request = null,
        CancellationToken cancellationToken = default);
}
