using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Platform.Features.Themes.Models;

/// <summary>
/// The themes manager page.
/// </summary>
/// <param name="Installed">Every theme the registry knows about.</param>
/// <param name="IsRepositoryAvailable">The theme tables are present.</param>
/// <param name="Access">License access state.</param>
/// <param name="CanRestart">This host can take a controlled restart.</param>
public sealed record ThemesPageViewModel(
	IReadOnlyList<ThemeListItem> Installed,
	bool IsRepositoryAvailable,
	ExtensionAccess Access,
	bool CanRestart);
