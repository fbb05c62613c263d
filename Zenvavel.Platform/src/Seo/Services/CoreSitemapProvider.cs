/*
 * Supplies the "site" sitemap source: at most one node, the root path, which is included when no
 * SEO settings provider is registered or the first one allows sitemaps; counting and paging share
 * that check.
 */
using Zenvavel.Framework.Core.Seo;
namespace Zenvavel.Platform.Features.Seo.Services;
internal sealed class CoreSitemapProvider : ISitemapProvider
{
    private readonly ISiteSeoSettingsProvider? _settings;
    public CoreSitemapProvider(IEnumerable<ISiteSeoSettingsProvider> settingsProviders)
    {
        // Only the first registered settings provider is consulted; with none, this stays null.
        _settings = settingsProviders.FirstOrDefault();
    }
    public string Key => "site";
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
        => (await IsEnabledAsync(cancellationToken).ConfigureAwait(false)) ? 1 : 0;
    public async Task<IReadOnlyList<SitemapNode>> GetNodesAsync(int skip, int take, CancellationToken cancellationToken = default)
    {
        // The single node sits at offset zero, so any other skip or a non-positive take yields an
        // empty page; skip 0, take 50 returns just the root.
        if (!(await IsEnabledAsync(cancellationToken).ConfigureAwait(false)) || skip != 0 || take <= 0) 
            return Array.Empty<SitemapNode>();
        return new[]
        {
            new SitemapNode(
                Path: "/",
                LastModifiedUtc: null,
                ChangeFrequency: SitemapChangeFrequency.Weekly,
                Priority: 1.0)
        };
    }
    private async Task<bool> IsEnabledAsync(CancellationToken cancellationToken)
    {
        // With no settings provider the sitemap counts as enabled.
        if (_settings is null) return true;
        return (await _settings.GetAsync(cancellationToken).ConfigureAwait(false)).EnableSitemap;
    }
}
