namespace Zenvavel.Framework.Core.Extensions;

/// <summary>The signed inventory file a module package carries in its folder.</summary>
public static class ModulePackageSeal
{
    public const string FileName = ".zenvavel-plugin-seal.json";

    /// <summary>Whether a path (with either separator) names a seal file.</summary>
    public static bool IsSealFile(string? relativePath) =>
        !string.IsNullOrEmpty(relativePath)
        && string.Equals(Path.GetFileName(relativePath.Replace('\\', '/').TrimEnd('/')), FileName, StringComparison.OrdinalIgnoreCase);
}
