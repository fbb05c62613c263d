// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore;

/// <summary>One root folder shown as a volume, with its URLs and what may be done in it.</summary>
public class RootVolume
{
    public RootVolume(string rootDirectory, string url, string thumbnailsUrl, char directorySeparatorChar)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootDirectory);
        ArgumentNullException.ThrowIfNull(url);
        // The default character means the platform's own separator.
        DirectorySeparatorChar = directorySeparatorChar == default ? Path.DirectorySeparatorChar : directorySeparatorChar;
        RootDirectory = Path.GetFullPath(rootDirectory);
        Url = url;
        ThumbnailUrl = thumbnailsUrl;
    }

    public char DirectorySeparatorChar { get; }

    public string RootDirectory { get; }

    public string Url { get; }

    public string ThumbnailUrl { get; }

    public string Alias { get; set; } = string.Empty;

    public bool IsReadOnly { get; set; }

    public bool IsLocked { get; set; }

    public int? MaxUploadSize { get; set; }

    public int? ThumbnailSize { get; set; }

    public IEnumerable<string> UploadAllow { get; set; } = [];

    public IEnumerable<string> UploadDeny { get; set; } = [];

    public IEnumerable<string> UploadOrder { get; set; } = [];

    /// <summary>The prefix of every hash in this volume ("v1_", "v2_", ...), set when the volume is added to a driver.</summary>
    public string VolumeId { get; set; } = string.Empty;
}
