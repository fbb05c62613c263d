/*
 * Loads the current MaintenanceSettings on each GetPolicyAsync call and returns its ToPolicy
 * result. The registrar adds it as scoped only when the "zenvavel" connection string is set.
 */
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Maintenance.Services;

internal sealed class MaintenancePolicyProvider : IMaintenancePolicyProvider
{
    private readonly ISettingsService settings;

    public MaintenancePolicyProvider(ISettingsService settings) => this.settings = settings;

    public async ValueTask<MaintenancePolicy> GetPolicyAsync(CancellationToken cancellationToken = default)
    {
        var current = await settings.GetAsync<MaintenanceSettings>(cancellationToken).ConfigureAwait(false);
        return current.ToPolicy();
    }
}
