namespace Zenvavel.Framework.Core.Backups;

/// <summary>Guards for entry paths inside archives, which come from files or uploads and are not trusted.</summary>
public static class BackupPaths
{
    /// <summary>
    /// Normalizes an entry path to forward slashes with no empty or "." segments. Fails for a
    /// blank or rooted path, a ".." segment, or a segment with a colon or control character.
    /// </summary>
    public static bool TryNormalize(string? path, out string normalized, out string? error)
    {
        normalized = string.Empty;
        error = null;

        if (string.IsNullOrWhiteSpace(path))
        {
            error = "مسیر خالی است.";
            return false;
        }

        string unified = path.Replace('\\', '/');
        if (unified.StartsWith('/'))
        {
            error = "مسیر نباید از ریشه شروع شود.";
            return false;
        }

        var segments = new List<string>();
        foreach (string segment in unified.Split('/'))
        {
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }

            if (segment == ".." || segment.Any(c => c == ':' || char.IsControl(c)))
            {
                error = $"بخش نامعتبر در مسیر: {segment}";
                return false;
            }

            segments.Add(segment);
        }

        if (segments.Count == 0)
        {
            error = "مسیر خالی است.";
            return false;
        }

        normalized = string.Join('/', segments);
        return true;
    }

    /// <summary>The full path of <paramref name="relativePath"/> under <paramref name="root"/>; throws when it would leave the root.</summary>
    public static string ResolveInside(string root, string relativePath)
    {
        if (!TryNormalize(relativePath, out string normalized, out string? error))
        {
            throw new InvalidDataException($"مسیر «{relativePath}» در بستهٔ پشتیبان معتبر نیست: {error}");
        }

        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string full = Path.GetFullPath(Path.Combine(fullRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new InvalidDataException($"مسیر «{relativePath}» از پوشهٔ مقصد بیرون می‌رود.");
        }

        return full;
    }
}
