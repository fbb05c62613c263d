namespace Zenvavel.Framework.Core.Assets;

/// <summary>
/// Logical asset paths. "module:relative/path" names a file under a module's static-web-assets
/// base ("/_content/{Module}"); "theme:relative/path" names a file of the active theme;
/// "~/path" and "/path" are application-root paths. Module names are case-insensitive, and the
/// short names "framework" and "platform" stand for the Framework.Web and Platform modules.
/// </summary>
public static class ModuleAssets
{
    public const string ContentRoot = "/_content";

    public const string ThemeScheme = "theme";

    private static readonly Dictionary<string, string> KnownModules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["framework"] = "Framework.Web",
        ["Framework.Web"] = "Framework.Web",
        ["platform"] = "Platform",
    };

    /// <summary>The canonical name of a module; throws <see cref="ArgumentException"/> for an invalid name.</summary>
    public static string NameOf(string moduleName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleName);
        var name = moduleName.Trim();
        if (!IsValidName(name))
        {
            throw new ArgumentException($"'{moduleName}' is not a valid module name.", nameof(moduleName));
        }

        return KnownModules.GetValueOrDefault(name, name);
    }

    /// <summary>The root-relative path a module's static files are served under, e.g. "/_content/Platform".</summary>
    public static string BasePath(string moduleName) => ContentRoot + "/" + NameOf(moduleName);

    /// <summary>The root-relative path of a file inside a module.</summary>
    public static string Path(string moduleName, string relativePath)
    {
        if (!IsValidRelative(relativePath))
        {
            throw new ArgumentException($"'{relativePath}' is not a valid module-relative asset path.", nameof(relativePath));
        }

        return BasePath(moduleName) + "/" + relativePath;
    }

    public static bool IsThemeScheme(string? logicalPath) =>
        logicalPath is not null &&
        logicalPath.StartsWith(ThemeScheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>The part after the "scheme:" prefix; throws <see cref="ArgumentException"/> when it is not a safe relative path.</summary>
    public static string RelativeOf(string logicalPath)
    {
        ArgumentNullException.ThrowIfNull(logicalPath);
        var colon = logicalPath.IndexOf(':', StringComparison.Ordinal);
        var relative = colon < 0 ? string.Empty : logicalPath[(colon + 1)..];
        if (!IsValidRelative(relative))
        {
            throw new ArgumentException($"'{logicalPath}' has no valid relative asset path.", nameof(logicalPath));
        }

        return relative;
    }

    /// <summary>
    /// Resolves a module or application-root path to a root-relative path. Theme paths depend on
    /// the request and are not resolved here.
    /// </summary>
    public static bool TryResolve(string? logicalPath, out string resolved)
    {
        resolved = string.Empty;
        if (string.IsNullOrWhiteSpace(logicalPath) || IsThemeScheme(logicalPath))
        {
            return false;
        }

        var path = logicalPath.Trim();
        if (path.StartsWith("~/", StringComparison.Ordinal))
        {
            path = path[1..];
        }

        if (path.StartsWith('/'))
        {
            if (path.Length == 1 || !IsValidRelative(path[1..]))
            {
                return false;
            }

            resolved = path;
            return true;
        }

        var colon = path.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0 || !IsValidName(path[..colon]) || !IsValidRelative(path[(colon + 1)..]))
        {
            return false;
        }

        resolved = Path(path[..colon], path[(colon + 1)..]);
        return true;
    }

    private static bool IsValidName(string name) =>
        name.Length <= 100 &&
        char.IsAsciiLetter(name[0]) &&
        name.All(static c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-');

    /// <summary>A relative path: no leading slash, no empty, "." or ".." segment, no backslash, query, fragment or control character.</summary>
    private static bool IsValidRelative(string? relative) =>
        !string.IsNullOrEmpty(relative) &&
        relative.Length <= 1000 &&
        !relative.Any(static c => char.IsControl(c) || c is '\\' or '?' or '#' or ':') &&
        relative.Split('/').All(static segment => segment.Length > 0 && segment is not "." and not "..");
}
