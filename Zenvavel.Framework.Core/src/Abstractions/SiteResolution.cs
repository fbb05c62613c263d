namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>What an inbound request carries for choosing its site.</summary>
public sealed record SiteRequest(string Host, int? Port, string Path);

/// <summary>How a request was matched to its site.</summary>
public enum SiteMatch
{
    /// <summary>No host or path prefix matched; the catalogue's default site.</summary>
    Default,

    /// <summary>The request host matched the site's host.</summary>
    Host,

    /// <summary>The request path starts with the site's path prefix.</summary>
    PathPrefix
}

/// <summary>The site chosen for a request, how it matched, and the path prefix it matched on (empty unless <see cref="SiteMatch.PathPrefix"/>).</summary>
public sealed record SiteResolution(SiteDescriptor Site, SiteMatch Match, string PathPrefix);
