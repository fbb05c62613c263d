namespace Zenvavel.Framework.Core.Imaging;

/// <summary>How an image is encoded when written.</summary>
public sealed record ImageWriteOptions
{
    /// <summary>The format to write; <see cref="ImageFormat.Unknown"/> keeps the source's.</summary>
    public ImageFormat Format { get; init; } = ImageFormat.Unknown;

    /// <summary>JPEG and WebP quality, 1..100.</summary>
    public int Quality { get; init; } = 82;

    /// <summary>Drops EXIF, XMP, IPTC and ICC metadata (camera, location, author).</summary>
    public bool StripMetadata { get; init; } = true;
}

/// <summary>A resize to a box of <see cref="Width"/> by <see cref="Height"/> pixels.</summary>
public sealed record ImageResizeRequest(int Width, int Height)
{
    public ImageFitMode Fit { get; init; } = ImageFitMode.Contain;

    public ImageWriteOptions Write { get; init; } = new();
}

/// <summary>How a luminance map is made from an image.</summary>
public sealed record LuminanceRequest
{
    /// <summary>Gaussian blur sigma in pixels; 0 for none.</summary>
    public float BlurRadius { get; init; }

    /// <summary>How far every grey is blended toward middle grey, 0..1.</summary>
    public float Softness { get; init; }

    /// <summary>Scales the greys so that their mean lands on middle grey.</summary>
    public bool PivotToMean { get; init; }

    public ImageWriteOptions Write { get; init; } = new();
}
