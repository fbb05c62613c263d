// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore;

/// <summary>How the connector works out a file's MIME type.</summary>
public enum MimeDetectOption
{
    Internal,
}
