namespace Zenvavel.Framework.Infrastructure.Backups.Storage;

/// <summary>
/// Paths on a remote backup destination (SFTP/FTP). The folder setting is read with either slash,
/// empty, "." and ".." segments dropped; references are absolute ("/folder/name") and count only
/// when they name a file directly inside the destination's folder.
/// </summary>
internal static class RemoteBackupPath
{
    /// <summary>The folder as "a/b/c": no leading or trailing slash; empty for the root.</summary>
    public static string NormalizeFolder(string? folder)
        => string.Join('/', (folder ?? string.Empty).Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(segment => segment is not ("." or "..")));

    /// <summary>The folder as an absolute path: "/a/b/c", or "/" for the root.</summary>
    public static string ToAbsolute(string? folder) => "/" + NormalizeFolder(folder);

    /// <summary>The absolute path of <paramref name="fileName"/> inside <paramref name="folder"/>.</summary>
    public static string Combine(string? folder, string fileName)
    {
        var absolute = ToAbsolute(folder);
        return absolute.Length == 1 ? "/" + fileName : absolute + "/" + fileName;
    }

    /// <summary>
    /// Whether <paramref name="reference"/> is exactly <see cref="Combine"/> of the folder and one
    /// plain file name (no slash or backslash, not "." or ".."), so a reference handed back by a
    /// caller cannot reach outside the destination's folder.
    /// </summary>
    public static bool IsInsideFolder(string? reference, string? folder)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return false;
        }

        var absolute = ToAbsolute(folder);
        var prefix = absolute.Length == 1 ? "/" : absolute + "/";
        if (!reference.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var name = reference[prefix.Length..];
        return name.Length > 0
            && name is not ("." or "..")
            && name.IndexOfAny(['/', '\\']) < 0
            && name.Trim().Length == name.Length;
    }
}
