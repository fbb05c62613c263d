using System.Text.Json;

using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Reads and structurally validates a <c>theme.json</c> manifest without opening its assembly.
/// </summary>
internal static class ThemeManifestReader
{
    /// <summary>File name looked up inside each theme directory.</summary>
    public const string FileName = "theme.json";

    /// <summary>Default preview image file name.</summary>
    public const string DefaultImage = "screenshot.png";

    /// <summary>
    /// Reads and validates a theme manifest.
    /// </summary>
    /// <param name="themeDirectory">Theme directory containing <c>theme.json</c>.</param>
    /// <param name="manifest">The parsed manifest when successful.</param>
    /// <param name="error">A diagnostic message when reading fails.</param>
    /// <returns><see langword="true"/> when the manifest is present, structurally valid, and safe to open.</returns>
    public static bool TryRead(string themeDirectory, out ThemeManifest? manifest, out string? error)
    {
        manifest = null;
        error = null;

        // Only the fixed file name is looked up; a missing manifest is reported as an error rather
        // than thrown, so discovery can keep scanning other theme directories.
        var path = Path.Combine(themeDirectory, FileName);
        if (!File.Exists(path))
        {
            error = "No " + FileName + " found.";
            return false;
        }

        return TryParse(File.ReadAllText(path), out manifest, out error);
    }

    /// <summary>
    /// Parses and validates the text of a theme manifest: a theme folder's file, or the manifest a theme
    /// compiled into the program's assemblies embeds.
    /// </summary>
    public static bool TryParse(string json, out ThemeManifest? manifest, out string? error)
    {
        manifest = null;
        error = null;

        ThemeManifest? parsed;
        try
        {
            // The text is parsed with the shared module document
            // options, so themes and modules accept the same JSON shapes.
            using var document = JsonDocument.Parse(json, ModuleManifestValidation.DocumentOptions);
            var root = document.RootElement;

            // The duplicate-name check runs on the raw document because deserialization would
            // silently keep one of two equal keys, letting the checked value differ from the used
            // one.
            if (root.ValueKind != JsonValueKind.Object || ModuleManifestValidation.HasDuplicateProperties(document.RootElement))
            {
                error = "theme.json must be an object with unique property names.";
                return false;
            }

            // Only JsonException is caught here; an I/O failure while reading the file propagates
            // to the caller.
            parsed = root.Deserialize<ThemeManifest>(ModuleManifestValidation.JsonOptions);
        }
        catch (JsonException ex)
        {
            error = "Malformed " + FileName + ": " + ex.Message;
            return false;
        }

        if (parsed is null)
        {
            error = FileName + " deserialized to null.";
            return false;
        }

        // Required fields are checked before the format checks, so a missing id gives this message
        // rather than the canonical-id one.
        if (string.IsNullOrWhiteSpace(parsed.Id) || string.IsNullOrWhiteSpace(parsed.DisplayName) || string.IsNullOrWhiteSpace(parsed.Version))
        {
            error = FileName + " must declare id, displayName, and version.";
            return false;
        }

        if (!ModuleManifestValidation.IsCanonicalId(parsed.Id))
        {
            error = FileName + " id must be one lower-case path segment (letters, digits, '.', '_' or '-').";
            return false;
        }

        if (!ModuleManifestValidation.IsThreePartVersion(parsed.Version))
        {
            error = FileName + " version must use major.minor.patch.";
            return false;
        }

        if (!ModuleVersionRange.IsValid(parsed.PlatformVersion))
        {
            error = FileName + " platformVersion is not a valid version range.";
            return false;
        }

        // Parent is optional; when present it must be canonical and differ from the theme's own
        // id, compared case-insensitively, which rules out a direct self-cycle. Longer cycles are
        // caught where the chain is built.
        if (parsed.Parent is not null &&
            (!ModuleManifestValidation.IsCanonicalId(parsed.Parent) || parsed.Parent.Equals(parsed.Id, StringComparison.OrdinalIgnoreCase)))
        {
            error = FileName + " parent must be another theme's canonical id.";
            return false;
        }

        // The resolved file name is discarded here and recomputed by EntryAssemblyOf, so both must
        // pass the same id to get the same answer.
        if (!ModuleManifestValidation.TryResolveEntryAssembly(parsed.EntryAssembly, parsed.Id, out _))
        {
            error = FileName + " entryAssembly must be a local .dll file name.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(parsed.Image) && !ModuleManifestValidation.IsSafeFileName(parsed.Image))
        {
            error = FileName + " image must be a local file name.";
            return false;
        }

        if (!ModuleManifestValidation.IsSafeAdminUrl(parsed.SettingsUrl) || !ModuleManifestValidation.IsSafeAdminUrl(parsed.SetupUrl))
        {
            error = FileName + " settings/setup URLs must be local absolute admin paths.";
            return false;
        }

        // A null dependency list is rejected, while an empty one passes. At most 64 ids are
        // allowed, each must be a safe id, and duplicates that differ only by case count as
        // duplicates.
        if (parsed.Dependencies is null || parsed.Dependencies.Count > 64 ||
            parsed.Dependencies.Any(dependency => !ModuleManifestValidation.IsSafeId(dependency)) ||
            parsed.Dependencies.Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Dependencies.Count)
        {
            error = FileName + " dependencies contain an invalid or duplicate plugin id.";
            return false;
        }

        // Sha256 is optional; only a present value must be 64 hex characters.
        if (!string.IsNullOrWhiteSpace(parsed.Sha256) && !ModuleManifestValidation.IsSha256(parsed.Sha256))
        {
            error = FileName + " sha256 must contain exactly 64 hexadecimal characters.";
            return false;
        }

        if (!ModuleLicenseTiers.IsKnown(parsed.License))
        {
            error = FileName + " license must be 'free' or 'pro'.";
            return false;
        }

        manifest = parsed;
        return true;
    }

    /// <summary>Assembly file name relative to the theme directory.</summary>
    public static string? EntryAssemblyOf(ThemeManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The success flag is ignored, so this returns null for a manifest that did not pass
        // TryRead.
        ModuleManifestValidation.TryResolveEntryAssembly(manifest.EntryAssembly, manifest.Id, out var file);
        return file;
    }
}
