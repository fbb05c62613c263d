using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Updates;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// The licence rule the module loaders apply before the container exists: the same gate the site runs,
/// over the signed grants stored for this site. A module that needs a licence loads only with a usable grant.
/// </summary>
internal sealed class ModuleLicensePolicy
{
    private readonly IExtensionLicenseGate _gate;

    private ModuleLicensePolicy(IExtensionLicenseGate gate) => _gate = gate;

    public static ModuleLicensePolicy Resolve(IConfiguration configuration, IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        var options = configuration.GetSection("Zenvavel:Updates").Get<UpdateOptions>() ?? new UpdateOptions();
        var monitor = new StaticOptionsMonitor<UpdateOptions>(options);
        var store = new SiteExtensionGrantStore(
            monitor, environment, new UpdateTrustAnchor(monitor), TimeProvider.System, NullLogger<SiteExtensionGrantStore>.Instance);
        var bypass = new SiteLicenseBypass(Options.Create(options), environment, NullLogger<SiteLicenseBypass>.Instance);
        return new ModuleLicensePolicy(new ExtensionLicenseGate(store, bypass, TimeProvider.System));
    }

    public ExtensionGrantState Evaluate(ExtensionKind kind, string packageId, ModuleLicenseTier tier, ModuleDistribution distribution) =>
        _gate.Evaluate(kind, packageId, tier, distribution);
}
