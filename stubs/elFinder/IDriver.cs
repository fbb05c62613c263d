// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore;

/// <summary>A storage driver the connector runs commands against.</summary>
public interface IDriver
{
    /// <summary>Resolves an elFinder hash to the path it addresses.</summary>
    Task<FullPath> ParsePathAsync(string target);
}
