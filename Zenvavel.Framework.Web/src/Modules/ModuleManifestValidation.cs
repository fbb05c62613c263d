using System.Text.Json;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>The structural rules <c>plugin.json</c> and <c>theme.json</c> share.</summary>
internal static class ModuleManifestValidation
{
    /// <summary>Hand-written manifests may carry comments and trailing commas; nesting stays shallow.</summary>
    public static readonly JsonDocumentOptions DocumentOptions = new()
    {
        MaxDepth = 32,
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 32,
    };

    /// <summary>Names compare ignoring case, as binding does, so "id" and "ID" together are a duplicate.</summary>
    public static bool HasDuplicateProperties(JsonElement root)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return root.EnumerateObject().Any(property => !names.Add(property.Name));
    }

    public static bool IsCanonicalId(string? id) => ExtensionIdentity.IsCanonicalId(id);

    /// <summary>A dependency id: canonical, compared ignoring case by the callers.</summary>
    public static bool IsSafeId(string? id) => !string.IsNullOrWhiteSpace(id) && ExtensionIdentity.IsCanonicalId(id.Trim().ToLowerInvariant());

    /// <summary>Exactly major.minor.patch, each a non-negative number.</summary>
    public static bool IsThreePartVersion(string? version) =>
        !string.IsNullOrWhiteSpace(version)
        && version.Split('.') is { Length: 3 } parts
        && parts.All(part => part.Length is > 0 and <= 9 && part.All(char.IsAsciiDigit));

    /// <summary>
    /// The entry assembly as a file name beside the manifest: the declared one, or "&lt;id&gt;.dll" when
    /// none is declared. A path, or a name not ending in .dll, is refused.
    /// </summary>
    public static bool TryResolveEntryAssembly(string? declared, string id, out string? fileName)
    {
        var candidate = string.IsNullOrWhiteSpace(declared) ? id + ".dll" : declared.Trim();
        if (IsSafeFileName(candidate) && candidate.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            fileName = candidate;
            return true;
        }

        fileName = null;
        return false;
    }

    /// <summary>A plain file name in the module's root folder.</summary>
    public static bool IsSafeFileName(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 128
        && value.Equals(Path.GetFileName(value), StringComparison.Ordinal)
        && value is not "." and not ".."
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !value.Contains('/') && !value.Contains('\\');

    /// <summary>Absent, or a local absolute path under /admin/ without dot segments.</summary>
    public static bool IsSafeAdminUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var pathOnly = value.Split(['?', '#'], 2)[0];
        return value.Length <= 512
            && value.StartsWith("/admin/", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("//", StringComparison.Ordinal)
            && !value.Contains('\\')
            && !pathOnly.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or "..");
    }

    /// <summary>64 hexadecimal characters.</summary>
    public static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
