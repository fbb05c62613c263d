using Microsoft.AspNetCore.Http;

using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     The winning site for an inbound request, over the registered <see cref="ISiteCatalog"/>, by precedence:
///     <see cref="SiteMatch.Host"/> (the first site whose host matches, with or without a leading "www." and with
///     any port when the site names none), then <see cref="SiteMatch.PathPrefix"/> (longest prefix on a non-root
///     path), then <see cref="SiteMatch.Default"/> - the catalogue's declared default.
/// </summary>
public sealed class DefaultSiteResolver : ISiteResolver
{
    private const string Www = "www.";

    private readonly ISiteCatalog _catalog;

    public DefaultSiteResolver(ISiteCatalog catalog)
    {
        _catalog = catalog;
    }

    public SiteResolution Resolve(SiteRequest request)
    {
        var sites = _catalog.Sites;

        // Host: the first site in catalogue order whose host matches wins.
        foreach (var site in sites)
        {
            // Sites with no host are never host-matched and go on to the prefix or default steps.
            if (string.IsNullOrEmpty(site.Host)) continue;

            if (HostMatches(site.Host, request))
            {
                return new SiteResolution(site, SiteMatch.Host, string.Empty);
            }
        }

        // An empty path is treated as "/", which no prefix site matches.
        var path = new PathString(string.IsNullOrEmpty(request.Path) ? "/" : request.Path);
        SiteDescriptor? winningByPrefix = null;
        foreach (var site in sites)
        {
            // The bare root is matched only via the Default fallback, never as a PathPrefix site: StartsWithSegments("/")
            // is a degenerate always-true left half for relative paths that only the Default fallback should win.
            if (string.IsNullOrEmpty(site.PathPrefix) || site.PathPrefix.Length <= 1) continue;
            if (!path.StartsWithSegments(site.PathPrefix, StringComparison.OrdinalIgnoreCase)) continue;

            // Longest prefix wins.
            if (winningByPrefix is null || site.PathPrefix.Length > winningByPrefix.PathPrefix.Length)
            {
                winningByPrefix = site;
            }
        }

        if (winningByPrefix is not null)
        {
            return new SiteResolution(winningByPrefix, SiteMatch.PathPrefix, winningByPrefix.PathPrefix);
        }

        return new SiteResolution(_catalog.Default, SiteMatch.Default, string.Empty);
    }

    private static bool HostMatches(string siteHost, SiteRequest request)
    {
        var expected = new HostString(siteHost);
        if (!SameName(expected.Host, request.Host)) return false;

        // A site host with a port needs an exact port; "a.example:8080" rejects port 443.
        return expected.Port.HasValue
               ? expected.Port == request.Port
               : true;   // host with no port wildcards any port
    }

    private static bool SameName(string expected, string actual) =>
        string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase)
        || (actual.StartsWith(Www, StringComparison.OrdinalIgnoreCase)
            ? actual.AsSpan(Www.Length).Equals(expected.AsSpan(), StringComparison.OrdinalIgnoreCase)
            : expected.StartsWith(Www, StringComparison.OrdinalIgnoreCase)
              && expected.AsSpan(Www.Length).Equals(actual.AsSpan(), StringComparison.OrdinalIgnoreCase));
}
