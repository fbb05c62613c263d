using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Platform.Features.Themes.Models;

/// <summary>
/// One installed theme as shown on the manager.
/// </summary>
/// <param name="Id">Registry/folder id.</param>
/// <param name="DisplayName">Manifest display name.</param>
/// <param name="Version">Manifest version.</param>
/// <param name="Author">Manifest author.</param>
/// <param name="Description">Manifest description.</param>
/// <param name="Parent">Parent theme in the inheritance chain, if any.</param>
/// <param name="Dependencies">Declared module dependencies.</param>
/// <param name="State">Lowercase lifecycle label: enabled/disabled/corrupt/incompatible.</param>
/// <param name="Error">Load failure message, or <c>null</c> when loaded.</param>
/// <param name="IsActive">This is the site's active theme.</param>
/// <param name="IsInActiveChain">The active theme is this one or one of its ancestors.</param>
/// <param name="HasImage">A <c>preview.png</c> exists for this theme.</param>
/// <param name="SettingsUrl">ThemeOptions settings URL, or <c>null</c> — the click gate.</param>
/// <param name="SetupUrl">Guided wizard URL, or <c>null</c> — the click gate.</param>
/// <param name="LicenseTier">
/// Catalogue's licence tier for this theme. Defaults to <see cref="ModuleLicenseTier.Free"/>.
/// </param>
/// <param name="IsLicensed">
/// Whether the current install carries a valid entitlement for this theme. Defaults to
/// <see langword="true"/>.
/// </param>
/// <param name="LicenseRefusal">
/// Reason the entitlement check refused this row, or <see langword="null"/> when licensed or free.
/// </param>
/// <param name="Distribution">
/// Catalogue's distribution for this theme. Defaults to <see cref="ModuleDistribution.ServiceBound"/>.
/// </param>
public sealed record ThemeListItem(
	string Id,
	string DisplayName,
	string Version,
	string Author,
	string Description,
	string? Parent,
	IReadOnlyList<string> Dependencies,
	string State,
	string? Error,
	bool IsActive,
	bool IsInActiveChain,
	bool HasImage,
	string? SettingsUrl,
	string? SetupUrl,
	ModuleLicenseTier LicenseTier = ModuleLicenseTier.Free,
	bool IsLicensed = true,
	string? LicenseRefusal = null,
	ModuleDistribution Distribution = ModuleDistribution.ServiceBound)
{
	/// <summary>
	/// Whether this row is gated behind a paid entitlement — a <see cref="ModuleLicenseTier.Pro"/>
	/// theme.
	/// </summary>
	public bool RequiresLicense => LicenseTier == ModuleLicenseTier.Pro;

	/// <summary>
	/// <c>true</c> when this row is gated AND no valid entitlement is present — a paid theme
	/// awaiting purchase.
	/// </summary>
	public bool NeedsLicense => RequiresLicense && !IsLicensed;
}
