/*
 * Checks an extension package zip and unpacks it into a staging folder, returning the manifest's
 * identity and a hashed file list. InspectAndExtract opens the archive, and ValidateEntries
 * normalises every entry path, rejects links, duplicates and files used as folders, and enforces
 * size limits by reading each stream. It then finds the plugin.json or theme.json manifest at the
 * root or inside one wrapper folder, and ValidateManifest checks it against those entries. Files
 * are written only after the manifest passes. BuildInventory then hashes what landed on disk, and
 * listed I/O, zip, JSON and overflow errors become a failed Result.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Extensions;

internal static class ExtensionArchiveStager
{
    /// <summary>
    /// Limit on the compressed archive file (104,857,600 bytes); the other limits apply to entry
    /// counts, decompressed content and the manifest.
    /// </summary>
    public const long MaxArchiveBytes = 100L * 1024 * 1024;
    private const long MaxExpandedBytes = 200L * 1024 * 1024;
    private const long MaxEntryBytes = 50L * 1024 * 1024;
    private const int MaxEntries = 5_000;
    private const int MaxManifestBytes = 512 * 1024;
    /// <summary>
    /// Compares full staging paths the way the host file system does: case-insensitive on Windows,
    /// exact elsewhere.
    /// </summary>
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// Checks a downloaded or uploaded package archive (size, entries, paths, manifest) and extracts it
    /// into <paramref name="stagingPath"/> with the manifest at the root; a single wrapper folder is
    /// unwrapped. An empty expected id or version is not compared.
    /// </summary>
    public static Result<StagedExtensionPackage> InspectAndExtract(
        string archivePath, string stagingPath, ExtensionKind kind, string? expectedPackageId, string? expectedVersion)
    {
        // The listed exception types thrown anywhere below, including by the helpers, are turned
        // into a failed Result by the catch at the end; any other exception propagates.
        try
        {
            var info = new FileInfo(archivePath);
            if (!info.Exists || info.Length == 0 || info.Length > MaxArchiveBytes)
                return Fail("حجم بسته معتبر نیست.");
            using var archive = ZipFile.OpenRead(archivePath);
            if (archive.Entries.Count > MaxEntries)
                return Fail("تعداد فایل‌های بسته بیش از حد مجاز است.");
            // Throws InvalidDataException on the first bad entry; the returned map is keyed
            // case-insensitively by the normalised path without a trailing slash.
            var entries = ValidateEntries(archive);
            var manifestName = kind == ExtensionKind.Plugin ? "plugin.json" : "theme.json";
            var prefix = string.Empty;
            // The map lookup ignores case, so the exact ordinal comparison also rejects a root
            // manifest spelled differently, such as "Plugin.json".
            if (!entries.TryGetValue(manifestName, out var rootManifest) || rootManifest.IsDirectory
                || !rootManifest.Path.Equals(manifestName, StringComparison.Ordinal))
            {
                // With no root manifest, exactly one manifest must sit one folder deep; two
                // wrapper candidates, or none, fail.
                var wrapped = entries.Values.Where(entry => !entry.IsDirectory && IsSingleWrapperManifest(entry.Path, manifestName)).ToList();
                if (wrapped.Count != 1)
                    return Fail("بسته باید یک " + manifestName + " در ریشه یا در تنها پوشهٔ خود داشته باشد.");
                // For "my-theme/theme.json" the prefix becomes "my-theme/", which is later
                // stripped from every extracted path.
                prefix = wrapped[0].Path[..^manifestName.Length];
                // Unwrapping is allowed only when nothing lives outside that one folder, so a
                // stray root file such as "readme.txt" fails the package.
                if (entries.Values.Any(entry => !entry.Path.StartsWith(prefix, StringComparison.Ordinal) && entry.Path != prefix))
                    return Fail("همهٔ فایل‌های بسته باید درون پوشهٔ آن باشند.");
            }

            Result<StagedExtensionPackage> validated;
            // The JsonDocument is disposed as soon as validation ends; the result carries only
            // copied strings.
            using (var manifest = ReadManifest(entries[prefix + manifestName].Entry))
            {
                validated = ValidateManifest(manifest.RootElement, entries, prefix, kind, expectedPackageId ?? string.Empty, expectedVersion ?? string.Empty);
            }

            if (validated.IsFailure)
                return validated;

            // Any earlier contents of the staging folder are removed, so the inventory lists only
            // this package's files.
            if (Directory.Exists(stagingPath))
                Directory.Delete(stagingPath, recursive: true);
            var root = Path.GetFullPath(stagingPath);
            Directory.CreateDirectory(root);
            foreach (var entry in entries.Values.Where(entry => !entry.IsDirectory))
            {
                // Removing the wrapper prefix places "my-theme/views/a.cshtml" at "views/a.cshtml"
                // under the staging root.
                var target = Path.GetFullPath(Path.Combine(root, entry.Path[prefix.Length..]));
                // Paths were normalised above; this keeps every file inside the staging folder regardless.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, PathComparison))
                    throw new InvalidDataException("مسیر خارج از پوشهٔ staging: " + entry.Path);
                // Parent folders are created on demand because directory entries are optional in a
                // zip.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // overwrite is false; duplicate paths were already rejected, so an existing target
                // raises IOException and is caught below.
                entry.Entry.ExtractToFile(target, overwrite: false);
            }

            // The record copy keeps the manifest data and adds the inventory of the files actually
            // written.
            return Result.Success(validated.Value with { Files = BuildInventory(root) });
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or OverflowException)
        {
            return Fail("بستهٔ افزونه/قالب معتبر نیست: " + exception.Message);
        }
    }

    /// <summary>
    /// Runs three passes over the archive: path and declared-size checks, a parent-is-a-file check,
    /// then a full read to measure real decompressed sizes.
    /// </summary>
    private static Dictionary<string, ValidatedEntry> ValidateEntries(ZipArchive archive)
    {
        var result = new Dictionary<string, ValidatedEntry>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Throws on unsafe paths; backslashes become forward slashes so both separator styles
            // key the same way.
            var path = NormalizeArchivePath(entry.FullName);
            if (path.Length == 0)
                continue;
            if (IsLink(entry))
                throw new InvalidDataException("Link/reparse point مجاز نیست: " + path);
            // The raw name decides whether an entry is a folder, since normalising keeps only one
            // trailing slash.
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            // Keys ignore case and drop the trailing slash, so "A.txt" and "a.txt", or a folder
            // "lib/" and a file "lib", collide and fail.
            if (!result.TryAdd(path.TrimEnd('/'), new ValidatedEntry(path, entry, isDirectory)))
                throw new InvalidDataException("مسیر تکراری یا case-collision در بسته: " + path);
            if (isDirectory)
                continue;
            // Declared sizes come from the zip headers and are checked first, before any data is
            // read.
            if (entry.Length < 0 || entry.Length > MaxEntryBytes)
                throw new InvalidDataException("حجم یکی از فایل‌ها بیش از حد مجاز است: " + path);
            // checked makes an overflowing sum throw OverflowException, which InspectAndExtract
            // turns into a failure.
            total = checked(total + entry.Length);
            if (total > MaxExpandedBytes)
                throw new InvalidDataException("حجم بازشدهٔ بسته بیش از حد مجاز است.");
        }
        foreach (var entry in result.Values)
        {
            // For "a/b/c.txt" the loop checks "a" and then "a/b"; either being a file entry fails
            // the archive.
            var parts = entry.Path.TrimEnd('/').Split('/');
            for (var index = 1; index < parts.Length; index++)
            {
                var parent = string.Join('/', parts[..index]);
                if (result.TryGetValue(parent, out var parentEntry) && !parentEntry.IsDirectory)
                    throw new InvalidDataException("یک فایل به‌عنوان پوشهٔ والد نیز استفاده شده است: " + parent);
            }
        }
        // Header sizes can differ from the stream, so content is decompressed and counted,
        // stopping once either limit is passed.
        long actual = 0;
        var buffer = new byte[80 * 1024];
        foreach (var entry in result.Values.Where(entry => !entry.IsDirectory))
        {
            using var stream = entry.Entry.Open();
            long entryActual = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                entryActual += read;
                actual += read;
                if (entryActual > MaxEntryBytes || actual > MaxExpandedBytes)
                    throw new InvalidDataException("حجم واقعی فایل‌های بازشده بیش از حد مجاز است.");
            }
        }
        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure; the returned package has an empty
    /// Files list, which the caller fills in.
    /// </summary>
    private static Result<StagedExtensionPackage> ValidateManifest(
        JsonElement root,
        IReadOnlyDictionary<string, ValidatedEntry> entries,
        string prefix,
        ExtensionKind kind,
        string expectedPackageId,
        string expectedVersion)
    {
        // Top-level duplicates are rejected ignoring case, matching the case-insensitive lookup in
        // TryGetProperty, so one key cannot shadow another.
        if (root.ValueKind != JsonValueKind.Object || HasDuplicateProperties(root))
            return Fail("manifest باید یک JSON object با نام propertyهای یکتا باشد.");
        // A missing or non-string id or version becomes an empty string and is left to the
        // identity checks that follow.
        var id = RequiredString(root, "id");
        var version = RequiredString(root, "version");
        if (!ExtensionIdentity.IsCanonicalId(id))
            return Fail("شناسهٔ manifest باید lower-case، canonical و یک نام پوشهٔ امن باشد.");
        if (!ExtensionIdentity.TryParseVersion(version, out var parsedVersion))
            return Fail("نسخهٔ manifest باید canonical و به‌شکل major.minor.patch باشد.");
        // A blank expected value skips the comparison; otherwise the match is exact and
        // case-sensitive.
        if (!string.IsNullOrWhiteSpace(expectedPackageId) && !id.Equals(expectedPackageId, StringComparison.Ordinal))
            return Fail("شناسهٔ manifest با بستهٔ انتخاب‌شده در مخزن یکسان نیست.");
        if (!string.IsNullOrWhiteSpace(expectedVersion) && !version.Equals(expectedVersion, StringComparison.Ordinal))
            return Fail("نسخهٔ manifest با release انتخاب‌شده یکسان نیست.");
        var platform = OptionalString(root, "platformVersion");
        if (!ExtensionIdentity.IsValidVersionRange(platform))
            return Fail("بازهٔ platformVersion در manifest معتبر نیست.");
        var dependencies = ReadDependencies(root, kind, id);
        if (dependencies.IsFailure)
            return Result.Failure<StagedExtensionPackage>(dependencies.Error);
        // A theme's parent is added as a theme dependency unless a theme entry for it is already
        // listed.
        if (kind == ExtensionKind.Theme)
        {
            var parent = OptionalString(root, "parent");
            if (!string.IsNullOrWhiteSpace(parent))
            {
                if (!ExtensionIdentity.IsCanonicalId(parent) || parent.Equals(id, StringComparison.Ordinal))
                    return Fail("قالب والد شناسهٔ معتبر یا مستقلی ندارد.");
                if (!dependencies.Value.Any(item => item.Kind == "theme" && item.PackageId == parent))
                    dependencies.Value.Add(new ExtensionDependency("theme", parent));
            }
        }
        var manifestName = kind == ExtensionKind.Plugin ? "plugin.json" : "theme.json";
        var displayName = OptionalString(root, "displayName");
        if (string.IsNullOrWhiteSpace(displayName))
            return Fail(manifestName + " باید displayName داشته باشد.");
        var image = OptionalString(root, "image");
        if (!string.IsNullOrWhiteSpace(image) && !IsSafeFileName(image))
            return Fail("image در " + manifestName + " باید نام یک فایل محلی در ریشهٔ بسته باشد.");
        if (!IsSafeAdminUrl(OptionalString(root, "settingsUrl")) || !IsSafeAdminUrl(OptionalString(root, "setupUrl")))
            return Fail("آدرس settings/setup باید یک مسیر محلی و امن زیر /admin باشد.");
        // Without entryAssembly the name defaults to the id plus ".dll", so id "blog" expects
        // "blog.dll" beside the manifest.
        var entryAssembly = OptionalString(root, "entryAssembly") ?? id + ".dll";
        if (!IsSafeFileName(entryAssembly) || !entryAssembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            return Fail("entryAssembly باید نام یک DLL در ریشهٔ بسته باشد.");
        var expectedEntry = prefix + entryAssembly;
        // The file must be in the package root, or in the wrapper folder, with the exact case, and
        // not be a directory.
        if (!entries.TryGetValue(expectedEntry, out var entryAssemblyEntry)
            || entryAssemblyEntry.IsDirectory
            || !entryAssemblyEntry.Path.Equals(expectedEntry, StringComparison.Ordinal))
            return Fail("فایل entryAssembly اعلام‌شده در بسته موجود نیست.");
        var sha = OptionalString(root, "sha256");
        if (!string.IsNullOrWhiteSpace(sha))
        {
            // Colons, dashes and spaces are stripped, so "AB:CD:..." or "ab-cd-..." must leave
            // exactly 64 hex digits.
            var normalized = sha.Replace(":", string.Empty, StringComparison.Ordinal).Replace("-", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal);
            if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
                return Fail("SHA-256 فایل entryAssembly در manifest معتبر نیست.");
            using var stream = entryAssemblyEntry.Entry.Open();
            // The hash is taken from the archive entry before extraction and compared ignoring hex
            // letter case.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                return Fail("SHA-256 فایل entryAssembly با manifest مطابقت ندارد.");
        }
        // Display names longer than 160 characters are cut to their first 160.
        return Result.Success(new StagedExtensionPackage(kind, id, version,
            displayName.Length > 160 ? displayName[..160] : displayName, platform,
            dependencies.Value, Array.Empty<ExtensionFileInventory>()));
    }

    /// <summary>
    /// Each array item must be a canonical id string and becomes a "plugin" dependency; more than
    /// 64 items, a non-string item or a repeated id fails.
    /// </summary>
    private static Result<List<ExtensionDependency>> ReadDependencies(JsonElement root, ExtensionKind kind, string ownerId)
    {
        var result = new List<ExtensionDependency>();
        if (!TryGetProperty(root, "dependencies", out var value))
            return Result.Success(result);
        if (value.ValueKind != JsonValueKind.Array)
            return Result.Failure<List<ExtensionDependency>>(new Error("extension.package", "dependencies در manifest باید آرایه‌ای از شناسه‌ها باشد."));
        foreach (var item in value.EnumerateArray())
        {
            // The count is checked before adding, so the 65th item is the first rejected.
            if (result.Count >= 64 || item.ValueKind != JsonValueKind.String)
                return Result.Failure<List<ExtensionDependency>>(new Error("extension.package", "فهرست وابستگی‌های manifest معتبر نیست."));
            var id = item.GetString() ?? string.Empty;
            var ownerKind = kind == ExtensionKind.Plugin ? "plugin" : "theme";
            // Only plugin manifests are checked for listing their own id.
            if (!ExtensionIdentity.IsCanonicalId(id)
                || (ownerKind == "plugin" && id.Equals(ownerId, StringComparison.Ordinal))
                || result.Any(entry => entry.Kind == "plugin" && entry.PackageId == id))
                return Result.Failure<List<ExtensionDependency>>(new Error("extension.package", "manifest وابستگی نامعتبر، تکراری یا self-reference دارد."));
            result.Add(new ExtensionDependency("plugin", id));
        }
        return Result.Success(result);
    }

    /// <summary>
    /// Walks the staging tree after extraction and records each file's relative path, length and
    /// lowercase SHA-256, sorted by path.
    /// </summary>
    private static IReadOnlyList<ExtensionFileInventory> BuildInventory(string root)
    {
        var rootAttributes = File.GetAttributes(root);
        // Reparse points on the root or any subfolder stop the walk before files are opened, so no
        // file behind a link is hashed.
        if ((rootAttributes & FileAttributes.ReparsePoint) != 0
            || Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
                .Any(directory => (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0))
            throw new InvalidDataException("Reparse point در درخت staging مجاز نیست.");
        var result = new List<ExtensionFileInventory>();
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            var attributes = File.GetAttributes(file);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Reparse point در staging مجاز نیست.");
            // Paths use forward slashes on every platform so the inventory matches archive-style
            // paths.
            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            using var stream = File.OpenRead(file);
            result.Add(new ExtensionFileInventory(relative, stream.Length,
                Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant()));
        }
        // An archive holding only folders fails here even though the manifest passed.
        if (result.Count == 0)
            throw new InvalidDataException("بسته پس از استخراج هیچ فایلی ندارد.");
        return result.OrderBy(file => file.Path, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns the path with empty segments dropped and one trailing slash kept for folders, for
    /// example "dir\\\\sub/" becomes "dir/sub/"; anything unsafe throws.
    /// </summary>
    private static string NormalizeArchivePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.IndexOf('\0') >= 0)
            throw new InvalidDataException("بسته مسیر خالی یا نامعتبر دارد.");
        var normalized = value.Replace('\\', '/');
        // Rejects paths starting with a slash and drive-letter paths such as "C:x".
        if (normalized.StartsWith('/') || (normalized.Length >= 2 && char.IsAsciiLetter(normalized[0]) && normalized[1] == ':'))
            throw new InvalidDataException("مسیر rooted در بسته مجاز نیست: " + normalized);
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Segments of "." or "..", colons, control characters and a trailing dot or space are
        // refused, along with names over 255 characters or paths over 1024.
        if (normalized.Length > 1024 || parts.Length == 0
            || parts.Any(segment => segment.Length > 255 || segment is "." or ".."
                || segment.Contains(':')
                || segment.Any(char.IsControl)
                || segment.EndsWith('.')
                || segment.EndsWith(' ')))
            throw new InvalidDataException("مسیر ناامن در بسته: " + normalized);
        return string.Join('/', parts) + (normalized.EndsWith('/') ? "/" : string.Empty);
    }

    private static JsonDocument ReadManifest(ZipArchiveEntry entry)
    {
        // Empty manifests and those over 512 KiB are rejected by their declared length before
        // parsing.
        if (entry.Length <= 0 || entry.Length > MaxManifestBytes)
            throw new InvalidDataException("حجم manifest معتبر نیست.");
        using var stream = entry.Open();
        // The parser accepts trailing commas and skips comments but limits nesting to 32 levels;
        // the caller owns and must dispose the document.
        return JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 32, AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
    }

    /// <summary>
    /// Only top-level names are checked, ignoring case, so "id" and "ID" count as duplicates.
    /// </summary>
    private static bool HasDuplicateProperties(JsonElement root)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return root.EnumerateObject().Any(property => !names.Add(property.Name));
    }

    private static string RequiredString(JsonElement root, string name) => OptionalString(root, name) ?? string.Empty;

    private static string? OptionalString(JsonElement root, string name)
        => TryGetProperty(root, name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()?.Trim() : null;

    /// <summary>
    /// Returns the first property whose name matches ignoring case.
    /// </summary>
    private static bool TryGetProperty(JsonElement root, string name, out JsonElement value)
    {
        foreach (var property in root.EnumerateObject())
        {
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// True only for "folder/manifest", with a non-empty folder name and no deeper nesting;
    /// "theme.json" and "a/b/theme.json" both give false.
    /// </summary>
    private static bool IsSingleWrapperManifest(string path, string manifestName)
    {
        var separator = path.IndexOf('/');
        return separator > 0 && path.IndexOf('/', separator + 1) < 0
            && path[(separator + 1)..].Equals(manifestName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Flags Unix symlinks (file type bits in the high 16 bits of the external attributes) and
    /// entries with the Windows reparse-point attribute.
    /// </summary>
    private static bool IsLink(ZipArchiveEntry entry)
        => (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0;

    /// <summary>
    /// Accepts a bare name of 1 to 128 characters with no folder part and no characters invalid in
    /// file names.
    /// </summary>
    private static bool IsSafeFileName(string value)
        => value.Length is > 0 and <= 128 && value.Equals(Path.GetFileName(value), StringComparison.Ordinal)
            && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// Blank values are allowed; others must start with "/admin/", contain no backslash and have no
    /// "." or ".." segment before any query or fragment.
    /// </summary>
    private static bool IsSafeAdminUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;
        var pathOnly = value.Split(['?', '#'], 2)[0];
        return value.Length <= 512 && value.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("//", StringComparison.Ordinal) && !value.Contains('\\')
            && !pathOnly.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment is "." or "..");
    }

    /// <summary>
    /// Every package failure from this class uses the same "extension.package" error code.
    /// </summary>
    private static Result<StagedExtensionPackage> Fail(string message)
        => Result.Failure<StagedExtensionPackage>(new Error("extension.package", message));

    /// <summary>
    /// Path is the normalised archive path, still ending in a slash for folders.
    /// </summary>
    private sealed record ValidatedEntry(string Path, ZipArchiveEntry Entry, bool IsDirectory);
}
