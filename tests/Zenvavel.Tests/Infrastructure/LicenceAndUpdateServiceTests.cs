using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure;

namespace Zenvavel.Tests.Infrastructure;

public sealed class LicenceAndUpdateServiceTests : IDisposable
{
    /// <summary>
    /// This is the trust anchor given as SigningPublicKey, and leases must verify against it.
    /// </summary>
    private const string AnchorPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEL6gjeiqRD2EH+W6mHvnG/vsLGyJ7\r\n" +
        "TOPDy/eHDcuExXhe4xlnzA30BTOoOX8NKyDG3EEvzpoFTJgwZGAeQhZAdQ==\r\n" +
        "-----END PUBLIC KEY-----";

    private static readonly Guid SiteId = Guid.Parse("5b0c2f4e-8d7a-4a57-9d8e-0f1e2d3c4b5a");
    /// <summary>
    /// Each test instance gets its own folder, which Dispose removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("zenvavel-infra-").FullName;

    [Fact]
    public void A_lease_not_signed_by_the_trust_anchor_is_refused_and_the_lock_names_why()
    {
        // Without SiteId, SiteKey and SiteDomain the site counts as unregistered.
        using var unregistered = Build(registered: false, trustAnchor: false);
        Assert.Equal(SiteLockReason.Unregistered, unregistered.GetRequiredService<ISiteLockState>().Reason);

        using var services = Build(registered: true, trustAnchor: true);
        var store = services.GetRequiredService<ISiteLeaseStore>();
        var lockState = services.GetRequiredService<ISiteLockState>();

        // A well-formed, active lease for this site, signed by a key the site does not trust.
        var document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            siteId = SiteId, serial = 1, bindingGeneration = 1, licensedDomain = "shop.example",
            issuedAtUtc = DateTime.UtcNow, licenseExpiresAtUtc = DateTime.UtcNow.AddDays(30),
            status = "active", validationNonce = "n1",
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The key is made on the spot, so its signature cannot verify against the anchor.
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = forger.SignHash(SHA256.HashData(document));
        var forged = new SignedLease(Convert.ToBase64String(document), Convert.ToBase64String(signature));

        // A refused lease returns null and is not stored, so the lock reports a missing lease
        // rather than a signature fault.
        Assert.Null(store.AcceptOnline(forged, "n1"));
        Assert.NotEqual(SiteLeaseStatus.Valid, store.Read().Status);
        lockState.Refresh();
        Assert.True(lockState.IsLocked);
        Assert.Equal(SiteLockReason.LeaseMissing, lockState.Reason);
    }

    [Fact]
    public async Task A_refusing_update_service_yields_failures_carrying_its_error_code()
    {
        var handler = new RefusingHandler();
        using var unregistered = Build(registered: false, trustAnchor: false, handler);
        var client = unregistered.GetRequiredService<IUpdateServiceClient>();

        // The service's error code gains the "update." prefix, and its message passes through
        // unchanged.
        handler.Answer = (HttpStatusCode.Forbidden, "{\"error\":\"license_invalid\",\"message\":\"کد لایسنس معتبر نیست.\"}");
        var registered = await client.RegisterAsync("shop.example", "https://shop.example/", "1.0.0", "BAD-CODE");
        Assert.True(registered.IsFailure);
        Assert.Equal("update.license_invalid", registered.Error.Code);
        Assert.Equal("کد لایسنس معتبر نیست.", registered.Error.Message);
        Assert.Equal("/api/site/register", handler.LastRequest!.RequestUri!.AbsolutePath);
        // Registration goes out unsigned.
        Assert.False(handler.LastRequest.Headers.Contains("X-Signature"));

        // A call that needs an identity fails without one, before anything is sent.
        handler.LastRequest = null;
        Assert.Equal("update.not_registered", (await client.GetLeaseAsync("n1")).Error.Code);
        Assert.Null(handler.LastRequest);

        using var services = Build(registered: true, trustAnchor: true, handler);
        // A body that is not JSON gives the generic "update.refused".
        handler.Answer = (HttpStatusCode.ServiceUnavailable, "down for maintenance");
        var lease = await services.GetRequiredService<IUpdateServiceClient>().GetLeaseAsync("n1");
        Assert.Equal("update.refused", lease.Error.Code);
        // Once registered, requests carry a signature header.
        Assert.True(handler.LastRequest!.Headers.Contains("X-Signature"));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private ServiceProvider Build(bool registered, bool trustAnchor, HttpMessageHandler? handler = null)
    {
        // Null settings are left absent, which is how the unregistered and untrusted cases are
        // built.
        var settings = new Dictionary<string, string?>
        {
            ["Zenvavel:Updates:ServiceUrl"] = "http://updates.test/",
            ["Zenvavel:Updates:SiteId"] = registered ? SiteId.ToString() : null,
            ["Zenvavel:Updates:SiteKey"] = registered ? Convert.ToBase64String(new byte[32]) : null,
            ["Zenvavel:Updates:SiteDomain"] = registered ? "shop.example" : null,
            ["Zenvavel:Updates:SigningPublicKey"] = trustAnchor ? AnchorPem : null,
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(configuration);
        // Registered and unregistered builds get separate content roots so their stored state
        // never mixes, even within one test.
        services.AddSingleton<IHostEnvironment>(new TestEnvironment(Path.Combine(_root, registered ? "registered" : "unregistered")));
        services.AddZenvavelInfrastructure(configuration);
        if (handler is not null)
        {
            // This routes the update client through the given handler, so no request leaves the
            // process.
            services.AddHttpClient<IUpdateServiceClient, Zenvavel.Framework.Infrastructure.Updates.UpdateServiceClient>()
                .ConfigurePrimaryHttpMessageHandler(() => handler);
        }

        return services.BuildServiceProvider();
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        public (HttpStatusCode Status, string Body) Answer { get; set; }

        public HttpRequestMessage? LastRequest { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            LastRequest = request;
            return Task.FromResult(new HttpResponseMessage(Answer.Status) { Content = new StringContent(Answer.Body, Encoding.UTF8, "application/json") });
        }

        /// <summary>
        /// Kept empty so the shared handler still answers after a client or provider that wrapped
        /// it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }
    }

    private sealed class TestEnvironment : IHostEnvironment
    {
        public TestEnvironment(string root)
        {
            Directory.CreateDirectory(root);
            ContentRootPath = root;
            ContentRootFileProvider = new NullFileProvider();
        }

        public string EnvironmentName { get; set; } = "Production";

        public string ApplicationName { get; set; } = "Zenvavel.Tests";

        public string ContentRootPath { get; set; }

        public IFileProvider ContentRootFileProvider { get; set; }
    }
}
