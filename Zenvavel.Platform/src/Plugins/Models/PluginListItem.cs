using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Plugins;

namespace Zenvavel.Platform.Features.Plugins.Models;

/// <summary>One row of the installed-plugins page.</summary>
/// <remarks>
/// A plain display + action model — deliberately not the full
/// <see cref="DiscoveredPlugin"/>: the row needs the plugin's identity, state, and which actions the
/// operator may take on it, and nothing about where the DLL lives or what it compiled against.
/// </remarks>
public sealed record PluginListItem
{
    /// <summary>
    /// Plugin key; the unique PluginId on the stored install record is the same identifier, so rows
    /// can be matched to it.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Version { get; init; }
    public string? Author { get; init; }
    public string? Description { get; init; }

    /// <summary>The load outcome of the plugin.</summary>
    public required PluginState State { get; init; }

    /// <summary>The load failure, when there is one.</summary>
    public string? Error { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a plugin with no dependencies never yields null and the view
    /// can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();

    /// <summary>The persisted on/off flag.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>True once this plugin's services are in the container. Drives whether its setup/settings links resolve.</summary>
    public bool IsLoaded { get; init; }

    /// <summary>Whether trust was verified and on what authority.</summary>
    public PluginIntegrity Integrity { get; init; }

    /// <summary>True when this install changed since the last start, so the row says "restart to apply".</summary>
    public bool RestartRequired { get; init; }

    /// <summary>When it was installed.</summary>
    public DateTimeOffset? InstalledOnUtc { get; init; }

    /// <summary>True once the plugin has been marked for deletion.</summary>
    public bool PendingDeletion { get; init; }

    /// <summary>The plugin's settings page URL, or null when it declares none. The action is hidden when null rather than linking nowhere.</summary>
    public string? SettingsUrl { get; init; }

    /// <summary>The plugin's setup-wizard URL, or null when it declares none.</summary>
    public string? SetupUrl { get; init; }

    /// <summary>True once a configuration the plugin needs is in place.</summary>
    public bool SetupComplete { get; init; }

    /// <summary>The plugin's license tier.</summary>
    public ModuleLicenseTier LicenseTier { get; init; }

    /// <summary>True when this plugin won't load without a license.</summary>
    public bool RequiresLicense => LicenseTier == ModuleLicenseTier.Paid;

    /// <summary>Who builds/ships this plugin.</summary>
    public ModuleDistribution Distribution { get; init; } = ModuleDistribution.First;

    /// <summary>True when a license covering this plugin is verified.</summary>
    /// <remarks>
    /// Defaults to true. Meaningful only when <see cref="RequiresLicense"/> is true; read by <see cref="NeedsLicense"/>.
    /// </remarks>
    public bool IsLicensed { get; init; } = true;

    /// <summary>On a refused license, the verifier's own words; null when there is none.</summary>
    public string? LicenseRefusal { get; init; }

    /// <summary>Where the license came from. Null = no license.</summary>
    public string? LicenseSource { get; init; }

    /// <summary>The license expiry (UTC); null when perpetual or when there is no license.</summary>
    public DateTime? LicenseExpiresAtUtc { get; init; }

    /// <summary>True when a plugin that requires a license has no usable one.</summary>
    public bool NeedsLicense => RequiresLicense && !IsLicensed;

    /// <summary>True when the plugin is loaded and its setup has not run.</summary>
    public bool NeedsSetup => IsLoaded && !string.IsNullOrEmpty(SetupUrl) && !SetupComplete;

    /// <summary>True only when the plugin can be turned on — not pending deletion, not already on, and installed or disabled by the operator.</summary>
    public bool CanEnable =>
        !PendingDeletion && !IsEnabled && State is PluginState.Installed or PluginState.DisabledByOperator;

    /// <summary>True when the operator may switch this plugin off.</summary>
    public bool CanDisable => !PendingDeletion && IsEnabled;

    /// <summary>True when a delete action belongs on the row.</summary>
    public bool CanDelete => !PendingDeletion;
}
