namespace Zenvavel.Framework.Core.Seo;

/// <summary>Reads the current site's SEO settings.</summary>
public interface ISiteSeoSettingsProvider
{
    Task<SiteSeoSettingsSnapshot> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>The same snapshot as <see cref="GetAsync"/>.</summary>
    Task<SiteSeoSettingsSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default) => GetAsync(cancellationToken);
}
