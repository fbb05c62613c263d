using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.Settings.Models;

/// <summary>
/// View model for <c>/admin/appearance/layout</c> - the saved <see cref="LayoutSettings"/>, the current
/// theme's candidate header/footer partials (empty ⇒ nothing to pick), the page candidates the content
/// choices can honor, and the content-source front-page choices.
/// </summary>
public sealed class LayoutSettingsViewModel
{
	/// <summary>The saved settings (defaults until configured).</summary>
	public LayoutSettings Settings { get; init; } = new();

	/// <summary>The current theme's header partials - the header select's options.</summary>
	public IReadOnlyList<SiteLayoutPartOption> Headers { get; init; } = [];

	/// <summary>The current theme's footer partials.</summary>
	public IReadOnlyList<SiteLayoutPartOption> Footers { get; init; } = [];

	/// <summary>The viable page destinations for the front-page and posts pages.</summary>
	public IReadOnlyList<MenuItemCandidate> Pages { get; init; } = [];

	/// <summary>The content-source front-page choices (key + display name).</summary>
	public IReadOnlyList<FrontPageSourceOption> Sources { get; init; } = [];
}
