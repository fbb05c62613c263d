namespace Zenvavel.Framework.Core.Options;

/// <summary>The reverse proxies whose forwarded headers the site believes.</summary>
public sealed class TrustedProxyOptions
{
    /// <summary>Proxy addresses.</summary>
    public List<string> KnownProxies { get; set; } = [];

    /// <summary>Proxy networks in CIDR notation.</summary>
    public List<string> KnownNetworks { get; set; } = [];
}
