/*
 * Covers the host rules for site binding and licensing. A host is normalized to lower-case Unicode
 * with an optional port, and anything carrying a scheme, path, user info, bad port or space is
 * refused. The tests also cover matching a licensed domain against both its Unicode and punycode
 * forms, normalizing IP scopes, splitting an authority, and telling public hosts from local ones.
 * Each test feeds literal inputs to a static helper and compares the returned flag or string.
 */
using Zenvavel.Framework.Core.Hosting;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Tests.Core;

public sealed class HostRulesTests
{
    /// <summary>
    /// Normalization trims whitespace, lower-cases, drops a trailing dot and turns xn-- labels into
    /// their Unicode form. A bracketed IPv6 literal and an explicit port pass through unchanged.
    /// </summary>
    [Theory]
    [InlineData("Example.COM.", "example.com")]
    [InlineData(" shop.example.com:8443 ", "shop.example.com:8443")]
    [InlineData("xn--mgbh0fb.xn--kgbechtv", "مثال.إختبار")]
    [InlineData("[::1]:5000", "[::1]:5000")]
    public void Hosts_normalize_to_lower_case_unicode_with_port(string host, string expected)
    {
        Assert.True(SiteBinding.TryNormalizeHost(host, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Theory]
    [InlineData("")]
    [InlineData("https://example.com")]
    [InlineData("example.com/path")]
    [InlineData("user@example.com")]
    [InlineData("example.com:0")]
    [InlineData("example.com:70000")]
    [InlineData("exa mple.com")]
    public void Malformed_hosts_are_refused(string host)
    {
        Assert.False(SiteBinding.TryNormalizeHost(host, out _));
        // The throwing NormalizeHost rejects the same inputs that TryNormalizeHost refuses.
        Assert.Throws<ArgumentException>(() => SiteBinding.NormalizeHost(host));
    }

    [Fact]
    public void A_licensed_domain_matches_both_wire_forms_on_its_port_only()
    {
        // LicensedHostAliases returns the stored Unicode name together with its punycode form, so
        // a request host in either encoding and any letter case matches. The port must be equal, a
        // subdomain does not match, and a null licensed host matches nothing.
        var (bare, punycode) = SiteBinding.LicensedHostAliases("مثال.إختبار");

        Assert.Equal("مثال.إختبار", bare);
        Assert.Equal("xn--mgbh0fb.xn--kgbechtv", punycode);
        Assert.True(SiteBinding.IsLicensedHost("مثال.إختبار", "XN--MGBH0FB.xn--kgbechtv"));
        Assert.True(SiteBinding.IsLicensedHost("localhost:5000", "LOCALHOST:5000"));
        Assert.False(SiteBinding.IsLicensedHost("localhost:5000", "localhost:5001"));
        Assert.False(SiteBinding.IsLicensedHost("example.com", "www.example.com"));
        Assert.False(SiteBinding.IsLicensedHost(null, "example.com"));
    }

    [Theory]
    [InlineData(null, true, null)]
    [InlineData("  ", true, null)]
    [InlineData("10.0.0.1, 192.168.0.0/16", true, "10.0.0.1,192.168.0.0/16")]
    [InlineData("10.0.0.0/33", false, null)]
    [InlineData("not-an-ip", false, null)]
    public void Ip_scopes_normalize_or_fail(string? scope, bool ok, string? expected)
    {
        // Null or blank scopes succeed with a null result. Valid entries are trimmed and joined by
        // a comma with no space. An IPv4 prefix over 32 or an unreadable entry fails with a null
        // result.
        Assert.Equal(ok, SiteBinding.TryNormalizeIpScope(scope, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Fact]
    public void Authority_splits_name_and_port()
    {
        Assert.True(SiteAuthority.TrySplit("Shop.Localhost:5000", out var name, out var port));
        Assert.Equal("shop.localhost", name);
        Assert.Equal(5000, port);
        Assert.True(SiteAuthority.TrySplit("example.com", out _, out var none));
        Assert.Null(none);
        Assert.False(SiteAuthority.TrySplit("example.com:x", out _, out _));
        // Equivalence is literal: an explicit port 80 is not treated as the same authority as the
        // bare name.
        Assert.False(SiteAuthority.AreEquivalent("example.com", "example.com:80"));
    }

    /// <summary>
    /// Loopback, private IPv4 ranges, unique-local IPv6, single-label names, .localhost and .test
    /// names, and null all count as local. A public address with a port still counts as public.
    /// </summary>
    [Theory]
    [InlineData("example.com", true)]
    [InlineData("8.8.8.8:443", true)]
    [InlineData("localhost:5000", false)]
    [InlineData("shop.localhost", false)]
    [InlineData("intranet", false)]
    [InlineData("site.test", false)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.20.0.1", false)]
    [InlineData("192.168.1.10", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("[::1]", false)]
    [InlineData("[fd00::1]", false)]
    [InlineData(null, false)]
    public void Public_hosts_are_told_from_local_ones(string? host, bool expected)
    {
        Assert.Equal(expected, PublicHostPolicy.IsPublic(host));
    }
}
