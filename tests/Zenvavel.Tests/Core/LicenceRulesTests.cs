/*
 * Exercises the licence and update rules. It covers when update options count as a registered
 * site, the exact text of the signed request payload, how the update service address is resolved,
 * when an extension grant may be used, how licence tiers parse, and how version ranges and update
 * candidates compare. Small local helpers build the inputs and vary one argument at a time against
 * a baseline.
 */
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Tests.Core;

public sealed class LicenceRulesTests
{
    /// <summary>
    /// A base64 string of 32 bytes that serves as the well-formed site key, alongside the refused
    /// short and non-base64 values below.
    /// </summary>
    private static readonly string Key32 = Convert.ToBase64String(new byte[32]);

    [Fact]
    public void A_site_is_registered_only_with_an_issued_id_key_and_signing_key()
    {
        const string Id = "5b0c2f4e-8d7a-4a57-9d8e-0f1e2d3c4b5a";
        // The signing key defaults to a PEM header, so each case varies only the id or key unless
        // it passes pem explicitly.
        static bool Registered(string? siteId, string? siteKey, string? pem = "-----BEGIN PUBLIC KEY-----")
            => new UpdateOptions { SiteId = siteId, SiteKey = siteKey, SigningPublicKey = pem }.IsRegistered;

        Assert.True(Registered(Id, Key32));
        Assert.False(Registered(Id, Key32, pem: null));
        Assert.False(Registered(null, null));
        Assert.False(Registered("not-a-guid", Key32));
        // A GUID that parses but is empty is refused just like text that is not a GUID.
        Assert.False(Registered(Guid.Empty.ToString(), Key32));
        Assert.False(Registered(Id, null));
        Assert.False(Registered(Id, "c2hvcnQ="));
        Assert.False(Registered(Id, "not base64!"));
    }

    [Fact]
    public void The_canonical_payload_binds_every_field_in_a_fixed_form()
    {
        var siteId = Guid.Parse("5b0c2f4e-8d7a-4a57-9d8e-0f1e2d3c4b5a");
        string Payload(string method = "post", string path = "/api/site/lease?n=1", long ts = 1700000000,
            string body = "ABCDEF", string domain = "Shop.Example", string fingerprint = "FP2-aa") =>
            SiteIdentityProtocol.CreateCanonicalPayload(siteId, method, path, ts, body, domain, fingerprint);

        // A version tag comes first, then each field on its own line. The method is upper-cased
        // and the body and domain are lower-cased, while the id, path, timestamp and fingerprint
        // appear exactly as given.
        Assert.Equal(
            "zenvavel.site-request.v2\n5b0c2f4e-8d7a-4a57-9d8e-0f1e2d3c4b5a\nPOST\n/api/site/lease?n=1\n1700000000\nabcdef\nshop.example\nFP2-aa",
            Payload());
        var baseline = Payload();
        // Each call changes exactly one field from the baseline, and each must yield a different
        // payload. A blank fingerprint throws instead of producing a payload.
        Assert.NotEqual(baseline, Payload(method: "get"));
        Assert.NotEqual(baseline, Payload(path: "/api/site/lease?n=2"));
        Assert.NotEqual(baseline, Payload(ts: 1700000001));
        Assert.NotEqual(baseline, Payload(body: "abcdee"));
        Assert.NotEqual(baseline, Payload(domain: "other.example"));
        Assert.NotEqual(baseline, Payload(fingerprint: "FP2-ab"));
        Assert.Throws<ArgumentException>(() => Payload(fingerprint: " "));
    }

    [Fact]
    public void The_service_address_comes_only_from_its_setting()
    {
        // A missing setting or a non-http scheme such as ftp throws. A valid address is trimmed
        // and loses its query string and trailing slash. The bare-host case, called with true,
        // comes back with a single trailing slash.
        Assert.Throws<InvalidOperationException>(() => ZenvavelVersionService.ResolveBaseUrl(null, false));
        Assert.Throws<InvalidOperationException>(() => ZenvavelVersionService.ResolveBaseUrl("ftp://updates.test", false));
        Assert.Equal("http://127.0.0.1:5099/base", ZenvavelVersionService.ResolveBaseUrl(" http://127.0.0.1:5099/base/?x=1 ", false));
        Assert.Equal("http://127.0.0.1:5099/", ZenvavelVersionService.ResolveBaseUrl("http://127.0.0.1:5099", true));
    }

    [Fact]
    public void A_grant_is_usable_only_while_fresh_unexpired_and_not_from_the_future()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        ExtensionGrant Grant(DateTime issued, DateTime? expires) =>
            new(ExtensionKind.Plugin, "acme.pkg", "purchase", 1, expires, null, issued);

        // A grant is usable only if it was issued no more than MaxAge before now, was not issued
        // in the future (seven hours ahead is refused), and, when it has an expiry, that expiry
        // lies strictly after now. A grant expiring exactly at now already fails.
        Assert.True(Grant(now.AddDays(-1), null).IsUsable(now));
        Assert.False(Grant(now.AddDays(-1), now).IsUsable(now));
        Assert.False(Grant(now - ExtensionGrant.MaxAge - TimeSpan.FromSeconds(1), null).IsUsable(now));
        Assert.False(Grant(now.AddHours(7), null).IsUsable(now));
    }

    /// <summary>
    /// Null and "free" give the free tier; any other text, recognised or not, requires a licence.
    /// </summary>
    [Theory]
    [InlineData(null, ModuleLicenseTier.Free)]
    [InlineData("free", ModuleLicenseTier.Free)]
    [InlineData("pro", ModuleLicenseTier.LicenseRequired)]
    [InlineData("unheard-of", ModuleLicenseTier.LicenseRequired)]
    public void An_unknown_tier_needs_a_licence(string? text, ModuleLicenseTier expected)
    {
        Assert.Equal(expected, ModuleLicenseTiers.Parse(text));
    }

    /// <summary>
    /// Version parts compare as numbers, so 1.10.0 is above 1.2. A bare "1.4" matches 1.4.0, and a
    /// pre-release with build metadata still satisfies &gt;=2.1.0. An unparseable bound fails.
    /// </summary>
    [Theory]
    [InlineData(">=1.2 <2", "1.10.0", true)]
    [InlineData(">=1.2 <2", "2.0", false)]
    [InlineData("1.4", "1.4.0", true)]
    [InlineData(">=2.1.0", "2.1.0-rc.1+abc", true)]
    [InlineData(">=x", "1.0", false)]
    public void Version_ranges_compare_numerically(string range, string version, bool satisfied)
    {
        Assert.Equal(satisfied, ExtensionIdentity.SatisfiesVersionRange(range, version));
    }

    /// <summary>
    /// A release outranks its own pre-release, and pre-release numbers compare numerically, so
    /// rc.10 is above rc.9. A non-numeric current version defers to the service's flag. A
    /// non-canonical candidate, such as one with a leading zero or a path segment, is never newer.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", "2.0.9", false, true)]
    [InlineData("2.1.0", "2.1.0-rc.2", false, true)]
    [InlineData("2.1.0-rc.10", "2.1.0-rc.9", false, true)]
    [InlineData("2.1.0-rc.1", "2.1.0", true, false)]
    [InlineData("2.1.0", "2.1.0", true, false)]
    [InlineData("2.1.0", "dev-build", true, true)]
    [InlineData("2.1.0", "dev-build", false, false)]
    [InlineData("../2.1.0", "1.0.0", true, false)]
    [InlineData("02.1.0", "1.0.0", true, false)]
    public void Update_versions_compare_by_number_and_only_canonical_ones_count(string candidate, string current, bool serviceSaysNewer, bool newer)
    {
        Assert.Equal(newer, SystemVersionNumber.IsNewer(candidate, current, serviceSaysNewer));
    }
}
