using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Plugins;

/// <summary>A plugin found in the plugins folder, as read from its manifest, with its load outcome.</summary>
public sealed record PluginDescriptor
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public required string Version { get; init; }

    public string? Author { get; init; }

    public string? Description { get; init; }

    /// <summary>Ids of plugins this one needs.</summary>
    public IReadOnlyList<string> Dependencies { get; init; } = [];

    public required string Directory { get; init; }

    /// <summary>The entry assembly's file name, relative to <see cref="Directory"/>.</summary>
    public string? EntryAssembly { get; init; }

    public string? Image { get; init; }

    /// <summary>The declared SHA-256 of the entry assembly.</summary>
    public string? Sha256 { get; init; }

    public string? SignerFingerprint { get; init; }

    public string? SettingsUrl { get; init; }

    public string? SetupUrl { get; init; }

    public ModuleLicenseTier LicenseTier { get; init; }

    public ModuleDistribution Distribution { get; init; }

    public PluginState State { get; init; }

    public string? Error { get; init; }

    public bool IsLoaded => State == PluginState.Loaded;
}
