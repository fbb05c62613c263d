namespace Zenvavel.Framework.Core.Seo;

/// <summary>
/// A sitemap source. Its URLs are published as documents <c>/sitemaps/{Key}-{page}.xml</c>, paged
/// by the site's sitemap page size.
/// </summary>
public interface ISitemapProvider
{
    /// <summary>A URL-safe key (letters, digits, '-' and '_'), unique ignoring case.</summary>
    string Key { get; }

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<SitemapNode>> GetNodesAsync(int skip, int take, CancellationToken cancellationToken = default);
}
