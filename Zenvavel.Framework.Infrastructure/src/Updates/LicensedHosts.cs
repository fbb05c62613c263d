using System.Collections.Generic;
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Every host the running application answers as: the licensed domain plus the
/// permitted additional domains.
/// </summary>
/// <remarks>
/// Only those hosts are this site's business. A request for any other name is refused
/// by <see cref="Accepts"/>.
/// </remarks>
internal sealed class LicensedHosts
{
    private const string Loopback = "localhost";
    /// <summary>
    /// Must stay declared above Unbound: static field initializers run in textual order, so Unbound
    /// would otherwise be built with a null additional list.
    /// </summary>
    private static readonly string[] NoAdditionalDomains = [];

    private readonly string? _licensedDomain;

    /// <summary>
    /// The additional domains this deployment answers as, besides its licensed domain.
    /// </summary>
    public IReadOnlyList<string> Additional { get; }

    private readonly string[] _domains;
    private readonly HashSet<string> _verbatim;
    // The port of the licensed loopback domain; loopback names are accepted on it only.
    private readonly int? _loopbackPort;
    // Whether the deployment is a development machine licensed as 'localhost'.
    private readonly bool _developerLoopback;

    private LicensedHosts(string? licensedDomain, string[] additional, string[] domains, int? loopbackPort, bool developerLoopback)
    {
        _licensedDomain = licensedDomain;
        Additional = additional;
        _domains = domains;
        _loopbackPort = loopbackPort;
        _developerLoopback = developerLoopback;
        // Case-insensitive, so 'Example.com' and 'example.com' both hit the verbatim set.
        _verbatim = new(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < _domains.Length; i++)
        {
            var (bare, punycode) = SiteBinding.LicensedHostAliases(_domains[i]);

            _verbatim.Add(bare);
            // Both wire forms of a domain match verbatim.
            if (punycode != null) _verbatim.Add(punycode);
        }
    }

    /// <summary>
    /// The hosts a lease entitles the site to answer as: the licensed domain and, on a
    /// development machine or when the lease grants <c>multisite.domains</c>, the lease's
    /// additional domains.
    /// </summary>
    /// <remarks>
    /// An additional domain is taken only in its canonical form, only when it differs from
    /// the licensed domain, and only once; every other entry is reported through
    /// <paramref name="rejected"/>.
    /// </remarks>
    public static LicensedHosts From(SiteLease lease, string? licensedDomain, bool developerMachine, Action<string>? rejected = null)
    {
        ArgumentNullException.ThrowIfNull(lease);

        var additional = new List<string>();
        if (developerMachine
            || lease.EffectiveEntitlements.Contains("multisite.domains", StringComparer.Ordinal))
        {
            var domains = lease.AdditionalDomains;
            if (domains is { Count: > 0 })
            {
                foreach (var raw in domains)
                {
                    // Not canonical, or the licensed domain itself.
                    if (!SiteBinding.TryNormalizeHost(raw, out var normalized) || !string.Equals(raw, normalized, StringComparison.Ordinal)
                        || SiteAuthority.AreEquivalent(normalized, licensedDomain))
                    {
                        // The callback takes a non-null string, so a null entry is reported as
                        // empty.
                        rejected?.Invoke(raw ?? string.Empty);
                        continue;
                    }
                    // Already listed.
                    if (additional.Exists(existing => SiteAuthority.AreEquivalent(existing, normalized)))
                    {
                        rejected?.Invoke(raw ?? string.Empty);
                        continue;
                    }
                    // Only entries already in canonical form get here, so Additional holds them
                    // exactly as the lease wrote them.
                    additional.Add(normalized);
                }
            }
        }

        var developerLoopback = false;
        int? loopbackPort = null;
        // The loopback allowance needs all three: a developer machine, a development lease and a
        // licensed domain whose host is exactly 'localhost'.
        if (developerMachine && lease.IsDevelopment
            && SiteAuthority.TrySplit(licensedDomain, out var host, out var port)
            && string.Equals(host, Loopback, StringComparison.Ordinal))
        {
            developerLoopback = true;
            loopbackPort = port;
        }

        var additionalDomains = additional.ToArray();
        // The licensed domain leads the match list, while Additional leaves it out.
        return new LicensedHosts(licensedDomain, additionalDomains, [licensedDomain, .. additional], loopbackPort, developerLoopback);
    }

    /// <summary>
    /// Hosts that answer only as the licensed domain: no additional domains and no
    /// loopback names.
    /// </summary>
    public static LicensedHosts Only(string licensedDomain)
    {
        return new LicensedHosts(licensedDomain, NoAdditionalDomains, [licensedDomain], null, false);
    }

    /// <summary>
    /// Whether a request for <paramref name="requestHost"/> belongs to this site.
    /// </summary>
    public bool Accepts(string requestHost)
    {
        // Nothing is licensed yet: every host is accepted.
        if (_licensedDomain is null) return true;
        // A null request host is checked as an empty string.
        var host = requestHost ?? string.Empty;
        // Exact names, in either wire form, are answered from the set before the per-domain
        // matching runs.
        if (_verbatim.Contains(host)) return true;

        foreach (var domain in _domains)
        {
            if (SiteBinding.IsLicensedHost(domain, host)) return true;
        }
        return _developerLoopback && IsLoopbackName(host);
    }

    private bool IsLoopbackName(string requestHost)
    {
        // A '*.localhost' name on the licensed loopback domain's port.
        if (SiteAuthority.TrySplit(requestHost, out var name, out var port)
            && port == _loopbackPort)
        {
            // Licensed as 'localhost:5000', 'shop.localhost:5000' is accepted and
            // 'shop.localhost:5001' is not.
            return name.EndsWith(".localhost", StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    /// Hosts with no licensed domain: every request host is accepted.
    /// </summary>
    public static readonly LicensedHosts Unbound = new(null, NoAdditionalDomains, [], null, false);
}
