/*
 * Reads a plugin folder's plugin.json, parses it as a JSON document, and rejects roots that are
 * not objects or that repeat a property name. It then deserializes the manifest and runs
 * Validate's checks in order; the first failing check's message becomes the error. The manifest is
 * handed out only when every step passes.
 */
using System.Text.Json;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>Reads and structurally validates a <c>plugin.json</c> without opening its assembly.</summary>
internal static class PluginManifestReader
{
    public const string FileName = "plugin.json";

    public static bool TryRead(string pluginDirectory, out PluginManifest? manifest, out string? error)
    {
        // Both outputs are cleared first, so every failing path leaves the manifest null.
        manifest = null;
        error = null;

        var path = Path.Combine(pluginDirectory, FileName);
        if (!File.Exists(path))
        {
            error = "No " + FileName + " found.";
            return false;
        }

        PluginManifest? parsed;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path), ModuleManifestValidation.DocumentOptions);
            // Duplicates are checked on the parsed document because deserialization would fold
            // them into one property value.
            if (document.RootElement.ValueKind != JsonValueKind.Object || ModuleManifestValidation.HasDuplicateProperties(document.RootElement))
            {
                error = FileName + " must be an object with unique property names.";
                return false;
            }

            parsed = document.RootElement.Deserialize<PluginManifest>(ModuleManifestValidation.JsonOptions);
        }
        catch (JsonException exception)
        {
            // Only JSON errors become an error message; a failure reading the file is not caught
            // here and reaches the caller.
            error = "Malformed " + FileName + ": " + exception.Message;
            return false;
        }

        if (parsed is null)
        {
            error = FileName + " deserialized to null.";
            return false;
        }

        error = Validate(parsed);
        if (error is not null)
        {
            return false;
        }

        manifest = parsed;
        return true;
    }

    /// <summary>
    /// Returns the first rule the manifest breaks, or null. With a blank id and a bad version, only
    /// the missing-fields message is reported.
    /// </summary>
    private static string? Validate(PluginManifest parsed)
    {
        if (string.IsNullOrWhiteSpace(parsed.Id) || string.IsNullOrWhiteSpace(parsed.DisplayName) || string.IsNullOrWhiteSpace(parsed.Version))
        {
            return FileName + " must declare id, displayName, and version.";
        }

        if (!ModuleManifestValidation.IsCanonicalId(parsed.Id))
        {
            return FileName + " id must be one lower-case path segment (letters, digits, '.', '_' or '-').";
        }

        if (!ModuleManifestValidation.IsThreePartVersion(parsed.Version))
        {
            return FileName + " version must use major.minor.patch.";
        }

        if (!ModuleVersionRange.IsValid(parsed.PlatformVersion))
        {
            return FileName + " platformVersion is not a valid version range.";
        }

        // A missing entry assembly passes only if this resolver accepts it for the id; the loader
        // later relies on this having succeeded.
        if (!ModuleManifestValidation.TryResolveEntryAssembly(parsed.EntryAssembly, parsed.Id, out _))
        {
            return FileName + " entryAssembly must be a local .dll file name.";
        }

        // The image is optional and is checked only when present.
        if (!string.IsNullOrWhiteSpace(parsed.Image) && !ModuleManifestValidation.IsSafeFileName(parsed.Image))
        {
            return FileName + " image must be a local file name.";
        }

        if (!ModuleManifestValidation.IsSafeAdminUrl(parsed.SettingsUrl) || !ModuleManifestValidation.IsSafeAdminUrl(parsed.SetupUrl))
        {
            return FileName + " settings/setup URLs must be local absolute admin paths.";
        }

        // The list is rejected when it is null or has more than 64 entries, when any id is unsafe
        // or names the plugin itself (ignoring case), or when it repeats an id ignoring case;
        // ["Blog","blog"] fails.
        if (parsed.Dependencies is null || parsed.Dependencies.Count > 64
            || parsed.Dependencies.Any(dependency => !ModuleManifestValidation.IsSafeId(dependency) || dependency.Equals(parsed.Id, StringComparison.OrdinalIgnoreCase))
            || parsed.Dependencies.Distinct(StringComparer.OrdinalIgnoreCase).Count() != parsed.Dependencies.Count)
        {
            return FileName + " dependencies contain an invalid, duplicate or self plugin id.";
        }

        // The hash is optional; when given, it must be exactly 64 hex characters.
        if (!string.IsNullOrWhiteSpace(parsed.Sha256) && !ModuleManifestValidation.IsSha256(parsed.Sha256))
        {
            return FileName + " sha256 must contain exactly 64 hexadecimal characters.";
        }

        // A plugin that names no licence is free; a named one must be known.
        if (!string.IsNullOrWhiteSpace(parsed.License) && !ModuleLicenseTiers.IsKnown(parsed.License))
        {
            return FileName + " license must be 'free' or 'pro'.";
        }

        return null;
    }
}
