/*
 * Adds the installer's services to the container: the connection builder and restore-payload
 * locator as singletons, and the connection tester and seed-script runner as scoped, per-scope
 * instances.
 */
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Installer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Platform.Features.Installer;

internal sealed class InstallerRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);
        zenvavel.Services.AddSingleton<DatabaseConnectionBuilder>();
        zenvavel.Services.AddScoped<IDatabaseConnectionTester, DatabaseConnectionTester>();
        zenvavel.Services.AddScoped<SeedScriptRunner>();
        zenvavel.Services.AddSingleton<RestorePayloadLocator>();
    }
}
