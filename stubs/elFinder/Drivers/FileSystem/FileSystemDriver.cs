// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

using System.Text;

namespace elFinder.NetCore.Drivers.FileSystem;

/// <summary>
/// A driver over local folders. A hash is the volume id followed by the path below the volume's
/// root, UTF-8 encoded as URL-safe base64 ('+' as '-', '/' as '_', '=' as '.').
/// </summary>
public class FileSystemDriver : BaseDriver, IDriver
{
    /// <summary>
    /// Resolves a hash to the folder or file it names. Throws for a hash of no volume, one that
    /// does not decode, a path outside its volume's root, or nothing at the path.
    /// </summary>
    public Task<FullPath> ParsePathAsync(string target)
    {
        ArgumentException.ThrowIfNullOrEmpty(target);

        // Ids end in "_", so "v1_" never claims a hash of "v10_".
        var root = Roots.FirstOrDefault(volume => target.StartsWith(volume.VolumeId, StringComparison.Ordinal))
            ?? throw new ArgumentException("The hash names no volume of this driver.", nameof(target));

        var relative = Decode(target[root.VolumeId.Length..])
            .Replace(root.DirectorySeparatorChar, '/')
            .Replace('\\', '/')
            .Trim('/');
        var full = Path.GetFullPath(Path.Combine(root.RootDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
        var inside = string.Equals(full, root.RootDirectory, StringComparison.Ordinal)
            || full.StartsWith(root.RootDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        if (!inside)
        {
            throw new ArgumentException("The hash names a path outside its volume.", nameof(target));
        }

        relative = Path.GetRelativePath(root.RootDirectory, full).Replace(Path.DirectorySeparatorChar, '/');
        if (relative == ".")
        {
            relative = string.Empty;
        }

        if (System.IO.Directory.Exists(full))
        {
            return Task.FromResult(new FullPath(root, new DirectoryInfo(full), relative));
        }

        return System.IO.File.Exists(full)
            ? Task.FromResult(new FullPath(root, new FileInfo(full), relative))
            : throw new FileNotFoundException("The hash names nothing that exists.", full);
    }

    /// <summary>The hash of a path below a volume's root ('/' separators; empty for the root).</summary>
    public string GetHash(RootVolume root, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(root);
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(relativePath ?? string.Empty));
        return root.VolumeId + base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    private static string Decode(string encoded)
    {
        var base64 = encoded.Replace('-', '+').Replace('_', '/').Replace('.', '=');
        // Trailing padding may have been left off.
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }
}
