/*
 * Turns the LayoutSettings document into two site policies: the header and footer partials, and
 * the front-page and posts-page choices. Both methods read through ISettingsService on each call
 * and share its cached copy, and the class keeps no state of its own.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>
/// The default <see cref="ISiteLayoutPolicyProvider"/>, backed by <see cref="LayoutSettings"/> - admin
/// can designate header and footer partials there, and a site with nothing configured keeps the
/// per-theme default.
/// </summary>
internal sealed class SiteLayoutPolicyProvider : ISiteLayoutPolicyProvider, ISiteContentPagePolicyProvider
{
	private ISettingsService settings;

	public SiteLayoutPolicyProvider(ISettingsService settings)
	{
		this.settings = settings;
	}

	/// <inheritdoc />
	public async Task<SiteLayoutDefaults> GetDefaultsAsync(CancellationToken cancellationToken = default)
	{
		LayoutSettings layout = await this.settings.GetAsync<LayoutSettings>(cancellationToken).ConfigureAwait(false);

		// The partial ids pass through exactly as stored, with no checks here.
		return new SiteLayoutDefaults(layout.HeaderPartId, layout.FooterPartId);
	}

	/// <inheritdoc />
	public async Task<SiteContentPages> GetAsync(CancellationToken cancellationToken = default)
	{
		LayoutSettings layout = await this.settings.GetAsync<LayoutSettings>(cancellationToken).ConfigureAwait(false);

		// A mode is honored only when its target is set. Page with FrontPageId 42 gives a page
		// front page, while Page with no id, Source with a null or empty key, or any other mode
		// falls back to ThemeDefault.
		SiteFrontPage frontPage = layout.FrontPageMode switch
		{
			FrontPageMode.Page when layout.FrontPageId is { } pageId => new SiteFrontPage(FrontPageMode.Page, frontPageId: pageId),
			FrontPageMode.Source when !string.IsNullOrEmpty(layout.FrontPageSourceKey) => new SiteFrontPage(FrontPageMode.Source, frontPageSourceKey: layout.FrontPageSourceKey),
			_ => SiteFrontPage.ThemeDefault
		};

		// PostsPageId is passed through as stored, without the target checks that the front page
		// gets.
		return new SiteContentPages(frontPage, layout.PostsPageId);
	}
}
