using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Web.Assets;
using Zenvavel.Framework.Web.Modules;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Realtime;
using Zenvavel.Framework.Web.Runtime;

namespace Zenvavel.Tests.Web;

public sealed class WebRulesTests
{
    [Fact]
    public void Sites_resolve_by_host_then_longest_prefix_then_default()
    {
        var shop = new SiteDescriptor(2, "Shop", Host: "shop.example.com");
        var blog = new SiteDescriptor(3, "Blog", PathPrefix: "/blog");
        var news = new SiteDescriptor(4, "News", PathPrefix: "/blog/news");
        var resolver = new DefaultSiteResolver(new Catalog([shop, blog, news]));

        // A subdomain of the shop host matches by host, and host matching wins over the /blog
        // path.
        Assert.Equal(SiteMatch.Host, resolver.Resolve(new SiteRequest("www.shop.example.com", 443, "/blog")).Match);
        var prefixed = resolver.Resolve(new SiteRequest("example.com", null, "/blog/news/today"));
        // "/blog/news/today" lies under both "/blog" and "/blog/news"; the longer prefix wins, and
        // the match reports which prefix was used.
        Assert.Same(news, prefixed.Site);
        Assert.Equal("/blog/news", prefixed.PathPrefix);
        // Segment match only: "/blogger" is not under "/blog".
        Assert.Same(SiteDescriptor.Primary, resolver.Resolve(new SiteRequest("example.com", null, "/blogger")).Site);
    }

    [Theory]
    [InlineData("", "1.0.0", true)]
    [InlineData("1.2.0", "1.2.0", true)]
    [InlineData("1.2.0", "1.1.9", false)]
    [InlineData("[1.2.0,2.0.0)", "1.9.9", true)]
    [InlineData("[1.2.0,2.0.0)", "2.0.0", false)]
    [InlineData("[1.0.0,]", "9.0.0", true)]
    [InlineData("[2.0.0,1.0.0]", "1.5.0", false)]
    [InlineData("banana", "1.0.0", false)]
    public void Module_version_ranges(string range, string version, bool satisfied) =>
        Assert.Equal(satisfied, ModuleVersionRange.Satisfies(range, Version.Parse(version)));

    [Fact]
    public void Assets_resolve_from_the_embedded_manifest_dependencies_first()
    {
        var registry = new ClientAssetRegistry([new ManifestClientAssetProvider(), new RealtimeClientAssetProvider()]);

        var scripts = registry.Resolve(["zenvavel-realtime"], ClientAssetKind.Javascript, ClientAssetDirection.Rtl);

        // Asking for zenvavel-realtime alone also yields signalr, placed first because the
        // realtime script depends on it.
        Assert.Equal(["signalr", "zenvavel-realtime"], scripts.Select(asset => asset.PackageName));
        Assert.Equal("/_content/Framework.Web/lib/signalr/signalr.min.js", scripts[0].File.Path);
        Assert.Single(registry.Resolve(["bootstrap-icons"], ClientAssetKind.Stylesheet, ClientAssetDirection.Ltr));
    }

    [Fact]
    public async Task Jalali_dates_and_otp_codes_bind_with_persian_digits()
    {
        // ۱۴۰۳/۰۱/۰۱ is 1 Farvardin 1403, which the binder converts to 20 March 2024 on the
        // Gregorian calendar.
        var date = await BindAsync(new JalaliDateModelBinder(typeof(DateOnly?), NullLoggerFactory.Instance), typeof(DateOnly?), "۱۴۰۳/۰۱/۰۱");
        Assert.Equal(new DateOnly(2024, 3, 20), date.Model);

        // Not a Jalali date: the ordinary binder reads it.
        var gregorian = await BindAsync(new JalaliDateModelBinder(typeof(DateOnly), NullLoggerFactory.Instance), typeof(DateOnly), "2024-03-20");
        Assert.Equal(new DateOnly(2024, 3, 20), gregorian.Model);

        // The three query values mix Extended Arabic-Indic, ASCII after a leading space, and
        // Arabic-Indic digits; they are trimmed, normalised to ASCII and joined into "123".
        var code = await BindAsync(new OtpCodeModelBinder(), typeof(string), "۱", " 2", "٣");
        Assert.Equal("123", code.Model);
        // Input that is only whitespace binds to null instead of an empty code.
        Assert.Null((await BindAsync(new OtpCodeModelBinder(), typeof(string), " ")).Model);
    }

    [Fact]
    public void A_developer_seal_holds_only_for_the_registered_key_and_the_sealed_files()
    {
        var directory = Directory.CreateTempSubdirectory("zenvavel-seal-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(directory, "plugin.json"), "{}");
            File.WriteAllBytes(Path.Combine(directory, "demo.dll"), [1, 2, 3]);
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var publicKey = key.ExportSubjectPublicKeyInfoPem();
            // The fingerprint is taken from the PEM public key and written into the seal, so
            // verification can match it against the configured trusted keys.
            var fingerprint = DeveloperSigningKeys.TryFingerprint(publicKey)!;
            // Inventory records the folder's current files; Write signs the document with the
            // private key and stores it in the folder.
            new ModuleSealDocument(1, "plugin", "demo", "1.0.0", "private", fingerprint, ModuleSealDocument.Inventory(directory)).Write(directory, key);

            var trusted = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Zenvavel:Developer:TrustedKeys:0:label"] = "dev",
                ["Zenvavel:Developer:TrustedKeys:0:publicKey"] = publicKey,
            }).Build();
            var production = new Environment(Environments.Production);
            // Every check runs in Production with allowUnsigned set, so the seal alone decides the
            // outcome.
            ModuleSealResult Verify(IConfiguration configuration) => ModulePackageSealVerifier.Verify(
                ExtensionKind.Plugin, directory, "demo", "1.0.0", "demo.dll", configuration, production,
                UnsignedModulePolicy.Resolve(ExtensionKind.Plugin, configuration, production), allowUnsigned: true, ModuleDistribution.DeveloperSigned);

            var valid = Verify(trusted);
            Assert.True(valid.IsValid, valid.Error);
            Assert.Equal(fingerprint, valid.SignerFingerprint);
            // Without the public key registered in configuration, the same valid seal is not
            // accepted.
            Assert.False(Verify(new ConfigurationBuilder().Build()).IsValid);

            File.WriteAllBytes(Path.Combine(directory, "demo.dll"), [1, 2, 4]);
            // Changing one byte of demo.dll no longer matches the sealed inventory.
            Assert.False(Verify(trusted).IsValid);

            // No seal at all: outside Development nothing admits the folder.
            File.Delete(Path.Combine(directory, ModulePackageSeal.FileName));
            Assert.False(Verify(trusted).IsValid);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    /// <summary>
    /// Presents the values as a query collection under the name "value", so a binder with several
    /// values sees them all, and returns whatever result the binder set.
    /// </summary>
    private static async Task<ModelBindingResult> BindAsync(IModelBinder binder, Type type, params string[] values)
    {
        var context = new DefaultModelBindingContext
        {
            ActionContext = new ActionContext { HttpContext = new DefaultHttpContext() },
            ModelMetadata = new EmptyModelMetadataProvider().GetMetadataForType(type),
            ModelName = "value",
            ModelState = new ModelStateDictionary(),
            ValueProvider = new QueryStringValueProvider(
                BindingSource.Query,
                new QueryCollection(new Dictionary<string, StringValues> { ["value"] = new(values) }),
                CultureInfo.InvariantCulture),
        };
        await binder.BindModelAsync(context);
        return context.Result;
    }

    private sealed class Catalog(IReadOnlyList<SiteDescriptor> sites) : ISiteCatalog
    {
        public IReadOnlyList<SiteDescriptor> Sites => sites;

        /// <summary>
        /// Primary is the site that requests matching no host or prefix resolve to.
        /// </summary>
        public SiteDescriptor Default => SiteDescriptor.Primary;
    }

    /// <summary>
    /// Only EnvironmentName matters to the seal checks; the other members are filled so the
    /// interface is complete.
    /// </summary>
    private sealed class Environment(string name) : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = name;

        public string ApplicationName { get; set; } = "Zenvavel.Tests";

        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;

        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
    }
}
