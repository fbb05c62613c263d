using System.Linq;

using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Plugins;

namespace Zenvavel.Framework.Web.Seo;

/// <summary>The sitemap sources that may contribute &lt;c&gt;<![CDATA[<url>]]>&lt;/c&gt; rows right now.</summary>
/// <remarks>
///     <para>A provider shows when its owner is enabled here (<see cref="PluginOwnership"/>), its key is safe to use
///     as a URL segment, AND its key is not switched off in
///     <see cref="SiteSeoSettingsSnapshot.DisabledSitemapSources"/>.</para>
///     <para>Bindings are de-duplicated per key (a later registration of the same key wins) and the emitted order
///     never depends on DI registration order.</para>
/// </remarks>
public static class SitemapSources
{
    /// <summary>The published providers, deterministically ordered by key.</summary>
    public static IReadOnlyList<ISitemapProvider> Published(IServiceProvider services, SiteSeoSettingsSnapshot settings)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(settings);

        // GroupBy keeps registration order inside each group, so Last() picks the latest
        // registration of a key, and keys differing only in case count as one. The filter runs
        // after de-duplication, so a disabled or unsafe latest binding hides any earlier one with
        // the same key.
        return services.GetServices<ISitemapProvider>()
            .GroupBy(provider => provider.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Last())
            .Where(provider => IsSafeKey(provider.Key)
                              && !settings.DisabledSitemapSources.Contains(provider.Key)
                              && PluginOwnership.IsEnabledHere(provider.GetType(), services))
            .OrderBy(provider => provider.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Every sitemap document URL: each published provider's pages, in provider order.</summary>
    /// <remarks>
    ///     The page count of each provider is its item count divided by
    ///     <see cref="SiteSeoSettingsSnapshot.SitemapPageSize"/>, rounded up.
    /// </remarks>
    public static async Task<IReadOnlyList<string>> DocumentUrlsAsync(IServiceProvider services, SiteSeoSettingsSnapshot settings, string baseUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);

        var root = baseUrl.TrimEnd('/');
        var urls = new List<string>();

        foreach (var provider in Published(services, settings))
        {
            // One count query runs per published provider, in sequence.
            var total = await provider.CountAsync(cancellationToken).ConfigureAwait(false);
            // Rounded up: 101 items with page size 50 gives 3 pages; 0 items gives 0 pages and no
            // URL. A page size of 0 divides to infinity or NaN before the int cast.
            var pages = (int)Math.Ceiling(total / (double)settings.SitemapPageSize);
            for (var page = 1; page <= pages; page++)
            {
                // Pages are 1-based; the key is inserted unescaped, which IsSafeKey permits.
                urls.Add($"{root}/sitemaps/{provider.Key}-{page}.xml");
            }
        }

        return urls;
    }

    /// <summary>A key that can appear as a URL segment unescaped ("pages", "blog", "shop" and the like).</summary>
    public static bool IsSafeKey(string key) =>
        !string.IsNullOrWhiteSpace(key) && key.Length <= 64
            && key.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
}
