namespace Zenvavel.Framework.Core.Seo;

/// <summary>Adds sitemap documents served elsewhere to the sitemap index.</summary>
public interface ISitemapIndexContributor
{
    Task ContributeAsync(SitemapIndexContribution contribution, CancellationToken cancellationToken = default);
}
