// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore;

/// <summary>What a hash resolved to: a folder or a file under one volume.</summary>
public class FullPath
{
    public FullPath(RootVolume root, DirectoryInfo directory, string relativePath)
    {
        RootVolume = root;
        Directory = directory;
        IsDirectory = true;
        RelativePath = relativePath;
        IsRoot = relativePath.Length == 0;
    }

    public FullPath(RootVolume root, FileInfo file, string relativePath)
    {
        RootVolume = root;
        File = file;
        Directory = file.Directory!;
        RelativePath = relativePath;
    }

    public RootVolume RootVolume { get; }

    public DirectoryInfo Directory { get; }

    public FileInfo File { get; } = null!;

    public bool IsDirectory { get; }

    public bool IsRoot { get; }

    /// <summary>The path below the volume's root, with '/' separators; empty for the root itself.</summary>
    public string RelativePath { get; }
}
