namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>Cache keys that keep one site's entries apart from another's.</summary>
public static class SiteCacheKey
{
    /// <summary>Prefixes <paramref name="key"/> with the site of <paramref name="site"/>.</summary>
    public static string For(this ISiteContext site, string key)
    {
        ArgumentNullException.ThrowIfNull(site);
        ArgumentNullException.ThrowIfNull(key);
        return $"site:{site.SiteId}:{key}";
    }
}
