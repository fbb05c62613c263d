// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore.Drivers;

/// <summary>The volumes a driver serves, each named by the order it was added in.</summary>
public abstract class BaseDriver
{
    protected const string VolumePrefix = "v";

    private readonly List<RootVolume> roots = [];

    public IReadOnlyList<RootVolume> Roots => roots;

    /// <summary>Adds a volume and names it "v{n}_", n counting from 1 in the order volumes are added.</summary>
    public void AddRoot(RootVolume root)
    {
        ArgumentNullException.ThrowIfNull(root);
        root.VolumeId = $"{VolumePrefix}{roots.Count + 1}_";
        roots.Add(root);
    }
}
