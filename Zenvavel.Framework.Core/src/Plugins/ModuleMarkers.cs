namespace Zenvavel.Framework.Core.Plugins;

/// <summary>
/// Marker files a module folder carries between restarts.
/// </summary>
public static class ModuleMarkers
{
    /// <summary>The file that flags a module folder for deletion on the next start; it holds the module id.</summary>
    public const string PendingDelete = ".pending-delete";

    public static bool IsPendingDelete(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        return File.Exists(Path.Combine(directory, PendingDelete));
    }
}
