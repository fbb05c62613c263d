namespace Zenvavel.Framework.Core.Seo;

/// <summary>Reads the current site's SEO settings.</summary>
public interface ISiteSeoSettingsProvider
{
    Task<SiteSeoSettingsSnapshot> GetAsync(CancellationToken cancellationToken = default);
}
