namespace Zenvavel.Framework.Core.Imaging;

/// <summary>An image's size and format, and whether its format carries transparency.</summary>
public sealed record ImageInfo(int Width, int Height, ImageFormat Format, bool HasAlpha)
{
    public long PixelCount => (long)Width * Height;
}

public enum ImageFormat
{
    /// <summary>Not known; as a write option, keep the source's format.</summary>
    Unknown = 0,
    Jpeg,
    Png,
    Webp
}

/// <summary>How a resized image fills its box.</summary>
public enum ImageFitMode
{
    /// <summary>Fits inside the box keeping its proportions.</summary>
    Contain = 0,

    /// <summary>Fills the box keeping its proportions, trimming the overflow.</summary>
    Crop,

    /// <summary>Fills the box exactly, distorting if it must.</summary>
    Stretch
}
