/*
 * Discovers themes and loads the ones the sites use, building one case-insensitive table from id
 * to descriptor and manifest. Folder themes are read first, in ordinal folder order, and embedded
 * built-in manifests fill only the ids still free. The active and site theme ids are expanded into
 * parent chains. Unless safe mode is on, each theme in those chains is loaded parents-first
 * through Load, which runs its checks in a fixed order and returns a copied descriptor with the
 * first failing state. The result holds every discovered descriptor, plus the active chain, but
 * only when all of that chain loaded.
 */
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Modules;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// Discovers the theme folders and loads the themes the sites use: the active theme and every site's
/// theme, each with its parents. A theme loads only when its manifest is valid, it suits this platform
/// version, the plugins it needs loaded, its seal holds and its licence (if it needs one) is granted.
/// Other valid themes stay installed but not loaded.
/// </summary>
internal sealed class ThemeLoader(IConfiguration configuration, IWebHostEnvironment environment, string installedApplicationVersion)
{
    /// <summary>The longest parent chain followed.</summary>
    public const int MaxChainDepth = 8;

    /// <summary>
    /// ActiveChain runs from the active theme up through its parents and is empty when any member
    /// failed to load.
    /// </summary>
    public sealed record Result(IReadOnlyList<ThemeDescriptor> Themes, IReadOnlyList<string> ActiveChain);

    public Result LoadAll(
        string themesRoot,
        string activeThemeId,
        IServiceCollection services,
        UnsignedModulePolicy unsignedPolicy,
        ModuleLicensePolicy licensePolicy,
        string? safeModeMessage,
        IReadOnlySet<string> loadedPluginIds,
        IReadOnlyList<string> siteThemeIds)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(unsignedPolicy);
        ArgumentNullException.ThrowIfNull(licensePolicy);
        ArgumentNullException.ThrowIfNull(loadedPluginIds);
        ArgumentNullException.ThrowIfNull(siteThemeIds);

        // An unparsable installed version becomes 0.0.0, so every platform range check runs
        // against 0.0.0.
        var platformVersion = Version.TryParse(installedApplicationVersion, out var parsed) ? parsed : new Version(0, 0, 0);
        // Keys ignore case and entries go in through TryAdd, so the first claimant wins. Folders
        // "Dark" and "dark" sort ordinally with "Dark" first ('D' is 68, 'd' is 100), so the later
        // "dark" is dropped.
        var themes = new Dictionary<string, (ThemeDescriptor Descriptor, ThemeManifest? Manifest)>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(themesRoot))
        {
            // Sorting makes the winner among duplicates independent of the file system's
            // enumeration order.
            foreach (var directory in Directory.EnumerateDirectories(themesRoot).Order(StringComparer.Ordinal))
            {
                var folder = Path.GetFileName(directory);
                // A null manifest counts as failure even when TryRead reports success.
                if (!ThemeManifestReader.TryRead(directory, out var manifest, out var error) || manifest is null)
                {
                    // Invalid entries keep a null manifest, so EnsureLoaded skips them and ChainOf
                    // stops after them.
                    themes.TryAdd(folder, (Describe(folder, directory, null, ThemeState.Invalid, error), null));
                }
                else if (!manifest.Id.Equals(folder, StringComparison.Ordinal))
                {
                    // This id comparison is case-sensitive while the table is not: folder "dark"
                    // holding id "Dark" is invalid.
                    themes.TryAdd(folder, (Describe(folder, directory, manifest, ThemeState.Invalid, "The folder name must equal the theme id '" + manifest.Id + "'."), null));
                }
                else
                {
                    // The safe-mode message, when present, becomes the error shown on every
                    // enabled theme.
                    themes.TryAdd(manifest.Id, (Describe(manifest.Id, directory, manifest, ThemeState.Enabled, safeModeMessage), manifest));
                }
            }
        }

        // Themes compiled into the program's own assemblies (the built-in "default"): the manifest is embedded as
        // "Themes/{id}/theme.json" and the views compile at /Themes/{id}/Views/. A folder of the same id comes first.
        foreach (var manifest in BuiltInManifests())
        {
            // Built-in descriptors have no directory, so Load skips the seal check and assembly
            // activation for them.
            themes.TryAdd(manifest.Id, (Describe(manifest.Id, null, manifest, ThemeState.Enabled, safeModeMessage), manifest));
        }

        // The themes to load: the active one and each site's, with their parents.
        var wanted = new List<string>();
        // An empty, blank or unknown active id gives an empty chain, and so an empty ActiveChain.
        var activeChain = ChainOf(activeThemeId, themes);
        foreach (var id in activeChain.Concat(siteThemeIds.SelectMany(siteTheme => ChainOf(siteTheme, themes))))
        {
            // A theme shared by several sites or parents is loaded once; first-seen order is kept.
            if (!wanted.Contains(id, StringComparer.OrdinalIgnoreCase))
            {
                wanted.Add(id);
            }
        }

        // In safe mode nothing is loaded or activated, and every descriptor keeps the state set
        // during discovery.
        if (safeModeMessage is null)
        {
            // Ids already visited, so no theme is loaded twice and a parent cycle ends.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in wanted)
            {
                EnsureLoaded(id, 0);
            }

            // Parents load before their children, so a child is refused when its parent was.
            void EnsureLoaded(string id, int depth)
            {
                // For a cycle A→B→A, A is marked, B is marked, and the second A returns. B is then
                // loaded while A still holds its discovery descriptor, so B's parent check runs
                // against that unloaded descriptor.
                if (depth >= MaxChainDepth || !done.Add(id))
                {
                    return;
                }

                // Cannot miss: wanted ids come from ChainOf, which adds only ids present in the
                // table, and parents are checked with ContainsKey first.
                var (descriptor, manifest) = themes[id];
                if (manifest is null)
                {
                    return;
                }

                // A parent that was never discovered is not followed; Load then refuses the child
                // as MissingDependency.
                if (manifest.Parent is { } parent && themes.ContainsKey(parent))
                {
                    EnsureLoaded(parent, depth + 1);
                }

                // The manifest is kept so later children still find their own parent's manifest
                // and new descriptor.
                themes[id] = (Load(descriptor, manifest, platformVersion, themes, services, unsignedPolicy, licensePolicy, loadedPluginIds), manifest);
            }
        }

        // The active chain counts only when every theme in it loaded; otherwise the fallback layout renders.
        IReadOnlyList<string> chain = activeChain.Count > 0 && activeChain.All(id => themes[id].Descriptor.IsLoaded)
            ? [.. activeChain.Select(id => themes[id].Descriptor.Id)]
            : [];
        return new Result([.. themes.Values.Select(entry => entry.Descriptor)], chain);
    }

    /// <summary>The theme and its parents, as far as they are discovered, cycle-checked and depth-capped.</summary>
    private static List<string> ChainOf(string? themeId, Dictionary<string, (ThemeDescriptor Descriptor, ThemeManifest? Manifest)> themes)
    {
        // The loop stops at a blank id, at MaxChainDepth entries, at an unknown id, or at a
        // repeat. For A→B→A it returns [A, B].
        var chain = new List<string>();
        var current = themeId;
        while (!string.IsNullOrWhiteSpace(current) && chain.Count < MaxChainDepth
               && themes.TryGetValue(current, out var entry)
               && !chain.Contains(entry.Descriptor.Id, StringComparer.OrdinalIgnoreCase))
        {
            chain.Add(entry.Descriptor.Id);
            current = entry.Manifest?.Parent;
        }

        return chain;
    }

    /// <summary>The manifests the program's assemblies embed as "Themes/{id}/theme.json".</summary>
    private static IEnumerable<ThemeManifest> BuiltInManifests()
    {
        // Dynamic assemblies are skipped because they do not expose manifest resources.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic))
        {
            foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("Themes/", StringComparison.Ordinal)))
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                // A resource counts only when its name is exactly Themes/{id}/{FileName} for the
                // id it declares. Parse errors and misfiled manifests are ignored silently.
                if (ThemeManifestReader.TryParse(reader.ReadToEnd(), out var manifest, out _) && manifest is not null
                    && name == "Themes/" + manifest.Id + "/" + ThemeManifestReader.FileName)
                {
                    yield return manifest;
                }
            }
        }
    }

    private ThemeDescriptor Load(
        ThemeDescriptor descriptor,
        ThemeManifest manifest,
        Version platformVersion,
        Dictionary<string, (ThemeDescriptor Descriptor, ThemeManifest? Manifest)> themes,
        IServiceCollection services,
        UnsignedModulePolicy unsignedPolicy,
        ModuleLicensePolicy licensePolicy,
        IReadOnlySet<string> loadedPluginIds)
    {
        // Each check returns at the first failure, so a theme reports only one reason.
        if (!ModuleVersionRange.Satisfies(manifest.PlatformVersion, platformVersion))
        {
            return With(descriptor, ThemeState.Incompatible, "Needs platform version " + manifest.PlatformVersion + "; this is " + installedApplicationVersion + ".");
        }

        // This relies on EnsureLoaded having already replaced the parent's descriptor.
        if (manifest.Parent is { } parent && (!themes.TryGetValue(parent, out var parentEntry) || !parentEntry.Descriptor.IsLoaded))
        {
            return With(descriptor, ThemeState.MissingDependency, "The parent theme '" + parent + "' did not load.");
        }

        // Only the first plugin that is not loaded is named, in manifest order.
        if (manifest.Dependencies.FirstOrDefault(plugin => !loadedPluginIds.Contains(plugin)) is { } missingPlugin)
        {
            return With(descriptor, ThemeState.MissingDependency, "It needs the plugin '" + missingPlugin + "', which is not loaded.");
        }

        var entryAssembly = ThemeManifestReader.EntryAssemblyOf(manifest);
        var directory = descriptor.Directory;
        // A theme without its own assembly is views and assets only; its seal still covers every file. A built-in
        // theme has no folder: it ships inside the program's assemblies.
        var hasAssembly = directory is not null && entryAssembly is not null && File.Exists(Path.Combine(directory, entryAssembly));
        if (directory is not null)
        {
            var seal = ModulePackageSealVerifier.Verify(
                ExtensionKind.Theme, directory, manifest.Id, manifest.Version, hasAssembly ? entryAssembly : null,
                configuration, environment, unsignedPolicy, allowUnsigned: true, descriptor.Distribution);
            if (!seal.IsValid)
            {
                return With(descriptor, ThemeState.Invalid, "Seal check failed: " + seal.Error);
            }

            // The seal's distribution and signer replace the manifest's, and the licence
            // evaluation below uses that distribution.
            descriptor = Copy(descriptor, descriptor.State, descriptor.Error, seal.Distribution, seal.SignerFingerprint);
        }

        var licence = licensePolicy.Evaluate(ExtensionKind.Theme, manifest.Id, descriptor.LicenseTier, descriptor.Distribution);
        if (!licence.IsGranted)
        {
            return With(descriptor, ThemeState.Faulted, ExtensionGrantRefusals.Describe(licence.Reason));
        }

        // Activation comes last, so a theme refused by any earlier check registers nothing into
        // services.
        if (hasAssembly && !ModuleActivation.TryActivate(directory!, entryAssembly!, services, configuration, environment, out _, out var error))
        {
            return With(descriptor, ThemeState.Faulted, error);
        }

        return With(descriptor, ThemeState.Loaded, null);
    }

    /// <summary>
    /// Changes only state and error, keeping the distribution and signer already set.
    /// </summary>
    private static ThemeDescriptor With(ThemeDescriptor descriptor, ThemeState state, string? error) =>
        Copy(descriptor, state, error, descriptor.Distribution, descriptor.SignerFingerprint);

    /// <summary>
    /// Every field is copied by hand. A property added to ThemeDescriptor but not listed here
    /// resets to its default on each state change.
    /// </summary>
    private static ThemeDescriptor Copy(ThemeDescriptor descriptor, ThemeState state, string? error, ModuleDistribution distribution, string? signer) => new()
    {
        Id = descriptor.Id,
        DisplayName = descriptor.DisplayName,
        Version = descriptor.Version,
        Author = descriptor.Author,
        Description = descriptor.Description,
        Parent = descriptor.Parent,
        Dependencies = descriptor.Dependencies,
        Directory = descriptor.Directory,
        AssetModule = descriptor.AssetModule,
        Image = descriptor.Image,
        SettingsUrl = descriptor.SettingsUrl,
        SetupUrl = descriptor.SetupUrl,
        LicenseTier = descriptor.LicenseTier,
        PanelMenus = descriptor.PanelMenus,
        Distribution = distribution,
        SignerFingerprint = signer,
        State = state,
        Error = error,
    };

    /// <summary>
    /// With no manifest, the display name falls back to the id, the version to "0.0.0", and the
    /// image stays null. The default image applies only when a manifest exists but names none.
    /// </summary>
    private static ThemeDescriptor Describe(string id, string? directory, ThemeManifest? manifest, ThemeState state, string? error) => new()
    {
        Id = id,
        DisplayName = string.IsNullOrWhiteSpace(manifest?.DisplayName) ? id : manifest.DisplayName,
        Version = string.IsNullOrWhiteSpace(manifest?.Version) ? "0.0.0" : manifest.Version,
        Author = manifest?.Author ?? string.Empty,
        Description = manifest?.Description ?? string.Empty,
        Parent = manifest?.Parent,
        Dependencies = manifest?.Dependencies ?? [],
        Directory = directory,
        AssetModule = manifest?.AssetModule,
        Image = string.IsNullOrWhiteSpace(manifest?.Image) && manifest is not null ? ThemeManifestReader.DefaultImage : manifest?.Image,
        SettingsUrl = manifest?.SettingsUrl,
        SetupUrl = manifest?.SetupUrl,
        LicenseTier = ModuleLicenseTiers.Parse(manifest?.License),
        Distribution = ModuleDistributions.Parse(manifest?.Distribution),
        State = state,
        Error = error,
    };
}
