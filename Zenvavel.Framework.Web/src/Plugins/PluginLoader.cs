/*
 * Scans each subfolder of the plugins path and reads its manifest. Each plugin gets a first state:
 * Invalid, Installed, DisabledByOperator, Incompatible or Available. A depth-first walk then
 * finishes each plugin after its dependencies, so the returned list follows that order. Only
 * Available plugins whose dependencies all loaded reach Load, which checks the seal, the sha256,
 * the licence and activation, and records the loaded assembly's owner. The local functions share
 * the results, order and visiting collections, and each id is finished exactly once.
 */
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Plugins;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Plugins;

/// <summary>
/// Discovers the plugin folders and loads the enabled ones, in dependency order. A plugin loads only when
/// its manifest is valid, it suits this platform version, its seal holds, its licence (if it needs one)
/// is granted, every plugin it depends on loaded, and its registrations leave the host's protected
/// services alone. Every discovered plugin is returned with the state it ended in.
/// </summary>
internal sealed class PluginLoader(IConfiguration configuration, IWebHostEnvironment environment, string installedSystemVersion)
{
    public IReadOnlyList<PluginDescriptor> LoadAll(
        string pluginsPath,
        IServiceCollection services,
        UnsignedModulePolicy unsignedPolicy,
        ModuleLicensePolicy licensePolicy,
        bool safeMode,
        IReadOnlySet<string> enabledPluginIds)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(unsignedPolicy);
        ArgumentNullException.ThrowIfNull(licensePolicy);
        ArgumentNullException.ThrowIfNull(enabledPluginIds);

        if (!Directory.Exists(pluginsPath))
        {
            return [];
        }

        // An installed version that does not parse is compared against version ranges as 0.0.0.
        var platformVersion = Version.TryParse(installedSystemVersion, out var parsed) ? parsed : new Version(0, 0, 0);
        // Keys are case-insensitive, so folders "Foo" and "foo" collide: the first in ordinal
        // order ("Foo") is kept, and TryAdd drops the other without a message.
        var discovered = new Dictionary<string, (PluginDescriptor Descriptor, PluginManifest? Manifest)>(StringComparer.OrdinalIgnoreCase);
        // Sorting ordinally fixes the discovery order, and with it the output order of independent
        // plugins, whatever order the file system lists folders in.
        foreach (var directory in Directory.EnumerateDirectories(pluginsPath).Order(StringComparer.Ordinal))
        {
            var folder = Path.GetFileName(directory);
            if (!PluginManifestReader.TryRead(directory, out var manifest, out var error) || manifest is null)
            {
                discovered.TryAdd(folder, (Describe(folder, directory, null, PluginState.Invalid, error), null));
                continue;
            }

            // The match is case-sensitive even though discovery keys ignore case; the reader's id
            // rule asks for lower case anyway.
            if (!manifest.Id.Equals(folder, StringComparison.Ordinal))
            {
                discovered.TryAdd(folder, (Describe(folder, directory, manifest, PluginState.Invalid, "The folder name must equal the plugin id '" + manifest.Id + "'."), null));
                continue;
            }

            // The checks run in this order: a plugin that is not enabled stays Installed even in
            // safe mode, and in safe mode an enabled plugin is DisabledByOperator before its
            // platform range is checked.
            var state = !enabledPluginIds.Contains(manifest.Id) ? PluginState.Installed
                : safeMode ? PluginState.DisabledByOperator
                : !ModuleVersionRange.Satisfies(manifest.PlatformVersion, platformVersion) ? PluginState.Incompatible
                : PluginState.Available;
            var reason = state switch
            {
                PluginState.DisabledByOperator => "Safe mode: no plugin was loaded.",
                PluginState.Incompatible => "Needs platform version " + manifest.PlatformVersion + "; this is " + installedSystemVersion + ".",
                _ => null,
            };
            discovered.TryAdd(manifest.Id, (Describe(manifest.Id, directory, manifest, state, reason), manifest));
        }

        var results = new Dictionary<string, PluginDescriptor>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Visiting in discovery order starts the walk; plugins already finished as someone's
        // dependency return at once.
        foreach (var id in discovered.Keys)
        {
            Visit(id);
        }

        return [.. order.Select(id => results[id])];

        void Visit(string id)
        {
            // An id that was never discovered is skipped here; a plugin depending on it then fails
            // below, because results lacks that id.
            if (results.ContainsKey(id) || !discovered.TryGetValue(id, out var entry))
            {
                return;
            }

            var (descriptor, manifest) = entry;
            // Plugins that are not Available keep their discovery state and are never loaded.
            if (descriptor.State != PluginState.Available || manifest is null)
            {
                Finish(descriptor);
                return;
            }

            // Seeing an id already on the stack means a cycle. For A→B→A: Visit(A), then Visit(B),
            // then Visit(A) again finishes A as Invalid; B then fails because A did not load, and
            // A's first visit returns at the check below. The resulting order is A, B.
            if (!visiting.Add(id))
            {
                Finish(descriptor with { State = PluginState.Invalid, Error = "Its dependencies form a cycle." });
                return;
            }

            foreach (var dependency in manifest.Dependencies)
            {
                Visit(dependency);
            }

            visiting.Remove(id);
            // A cycle may already have finished this id deeper in the walk; finishing it again
            // would add it to order twice.
            if (results.ContainsKey(id))
            {
                return;
            }

            // A dependency counts as missing when it has no result or its result did not load. The
            // first such dependency in manifest order is named in the error.
            var missing = manifest.Dependencies.FirstOrDefault(dependency => !results.TryGetValue(dependency, out var loaded) || !loaded.IsLoaded);
            Finish(missing is not null
                ? descriptor with { State = PluginState.Failed, Error = "It depends on the plugin '" + missing + "', which did not load." }
                : Load(descriptor, manifest, services, unsignedPolicy, licensePolicy));
        }

        void Finish(PluginDescriptor descriptor)
        {
            results[descriptor.Id] = descriptor;
            order.Add(descriptor.Id);
        }
    }

    /// <summary>
    /// Runs the loading gates in order and returns the descriptor in its final state. Seal and
    /// sha256 failures give Invalid; licence and activation failures give Failed.
    /// </summary>
    private PluginDescriptor Load(
        PluginDescriptor descriptor,
        PluginManifest manifest,
        IServiceCollection services,
        UnsignedModulePolicy unsignedPolicy,
        ModuleLicensePolicy licensePolicy)
    {
        // The reader already required this to resolve, so the return value is not checked again.
        ModuleManifestValidation.TryResolveEntryAssembly(manifest.EntryAssembly, manifest.Id, out var entryAssembly);
        // The distribution passed in is the one the manifest declares; the seal reports the one
        // that actually applies.
        var seal = ModulePackageSealVerifier.Verify(
            ExtensionKind.Plugin, descriptor.Directory, manifest.Id, manifest.Version, entryAssembly,
            configuration, environment, unsignedPolicy, allowUnsigned: true, descriptor.Distribution);
        if (!seal.IsValid)
        {
            return descriptor with { State = PluginState.Invalid, Error = "Seal check failed: " + seal.Error };
        }

        // The seal's distribution replaces the manifest's. Its fingerprint wins when it has one,
        // otherwise the manifest's stays.
        descriptor = descriptor with { Distribution = seal.Distribution, SignerFingerprint = seal.SignerFingerprint ?? descriptor.SignerFingerprint };
        if (PluginIntegrityVerifier.Verify(descriptor) == PluginIntegrity.Invalid)
        {
            return descriptor with { State = PluginState.Invalid, Error = "The entry assembly does not match the manifest's sha256." };
        }

        // Evaluated after the seal so that the licence sees the sealed distribution, not the
        // declared one.
        var licence = licensePolicy.Evaluate(ExtensionKind.Plugin, manifest.Id, descriptor.LicenseTier, descriptor.Distribution);
        if (!licence.IsGranted)
        {
            return descriptor with { State = PluginState.Failed, Error = ExtensionGrantRefusals.Describe(licence.Reason) };
        }

        if (!ModuleActivation.TryActivate(descriptor.Directory, entryAssembly!, services, configuration, environment, out var assembly, out var error))
        {
            return descriptor with { State = PluginState.Failed, Error = error };
        }

        // Recorded only after activation succeeds, so that PluginOwnership maps types to this
        // plugin only when the plugin actually loaded.
        PluginOwnership.Register(assembly!, manifest.Id);
        return descriptor with { State = PluginState.Loaded, Error = null };
    }

    /// <summary>
    /// A blank display name falls back to the id, and a blank version to "0.0.0". Without a
    /// manifest, only id, directory, state, error and the parsed defaults for licence tier and
    /// distribution are set.
    /// </summary>
    private static PluginDescriptor Describe(string id, string directory, PluginManifest? manifest, PluginState state, string? error) => new()
    {
        Id = id,
        DisplayName = string.IsNullOrWhiteSpace(manifest?.DisplayName) ? id : manifest.DisplayName,
        Version = string.IsNullOrWhiteSpace(manifest?.Version) ? "0.0.0" : manifest.Version,
        Author = manifest?.Author,
        Description = manifest?.Description,
        Dependencies = manifest?.Dependencies ?? [],
        Directory = directory,
        EntryAssembly = manifest is null ? null : ModuleManifestValidation.TryResolveEntryAssembly(manifest.EntryAssembly, manifest.Id, out var file) ? file : null,
        Image = manifest?.Image,
        Sha256 = manifest?.Sha256,
        SignerFingerprint = manifest?.SignerFingerprint,
        SettingsUrl = manifest?.SettingsUrl,
        SetupUrl = manifest?.SetupUrl,
        LicenseTier = ModuleLicenseTiers.Parse(manifest?.License),
        Distribution = ModuleDistributions.Parse(manifest?.Distribution),
        State = state,
        Error = error,
    };
}
