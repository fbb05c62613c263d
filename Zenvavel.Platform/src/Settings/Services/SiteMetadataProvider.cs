using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Settings.Services;

/// <summary>The default <see cref="ISiteMetadataProvider"/>, backed by the site settings document.</summary>
internal sealed class SiteMetadataProvider : ISiteMetadataProvider
{
	private ISettingsService settings;
	private ICultureContext cultures;

	public SiteMetadataProvider(ISettingsService settings, ICultureContext cultures)
	{
		this.settings = settings;
		this.cultures = cultures;
	}

	/// <inheritdoc />
	public async Task<SiteMetadata> GetAsync(CancellationToken cancellationToken = default)
	{
		SiteSettings current = await this.settings.GetAsync<SiteSettings>(cancellationToken).ConfigureAwait(false);

		// Back-end surfaces (panel head metadata) run in the current culture, not the front's routed one.
		SiteIdentityText identity = current.ForCulture(this.cultures.CurrentCulture);

		return new SiteMetadata(identity.SiteName, identity.Tagline, current.LogoUrl, current.DefaultCulture)
		{
			AdminEmail = current.AdminEmail,
			CopyrightText = string.IsNullOrWhiteSpace(identity.CopyrightText) ? null : identity.CopyrightText
		};
	}
}
