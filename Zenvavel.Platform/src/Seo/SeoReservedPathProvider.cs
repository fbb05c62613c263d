/*
 * Reports whether a path belongs to an SEO endpoint: sitemap.xml, robots.txt, sitemaps, or
 * anything under sitemaps/, compared case-insensitively.
 */
using Zenvavel.Framework.Core.Content;

namespace Zenvavel.Platform.Features.Seo;

internal sealed class SeoReservedPathProvider : IReservedContentPathProvider
{
    public bool IsReserved(string normalizedPath)
    {
        // Trimming turns "/Sitemaps/page-2/" into "Sitemaps/page-2", which then matches the prefix
        // test.
        var path = normalizedPath.Trim().Trim('/');
        return path.Equals("sitemap.xml", StringComparison.OrdinalIgnoreCase)
            || path.Equals("robots.txt", StringComparison.OrdinalIgnoreCase)
            || path.Equals("sitemaps", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("sitemaps/", StringComparison.OrdinalIgnoreCase);
    }
}
