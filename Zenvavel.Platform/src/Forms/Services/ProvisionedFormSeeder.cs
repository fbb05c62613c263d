using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Forms;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Hands every registered built-in form to the form provisioner, once when the application starts.
/// </summary>
/// <remarks>
/// All forms share one scope, but each form gets its own try/catch: a surface that cannot build its fields, or a
/// provisioning step that fails, must not stop the application from booting, and must not stop the remaining forms
/// from being provisioned.
/// </remarks>
internal sealed class ProvisionedFormSeeder(
    IServiceScopeFactory scopeFactory,
    IProvisionedFormRegistry registry,
    ILogger<ProvisionedFormSeeder> logger) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // With nothing registered, no scope is created at all.
        if (registry.All.Count == 0)
        {
            return;
        }

        using var scope = scopeFactory.CreateScope();
        // GetService rather than GetRequiredService: when no provisioner is registered, seeding is
        // skipped instead of failing startup.
        var provisioner = scope.ServiceProvider.GetService<IFormProvisioner>();
        if (provisioner is null)
        {
            return;
        }

        foreach (var descriptor in registry.All)
        {
            try
            {
                // Fields are built within the same scope the provisioner comes from, so both share
                // the scope's services.
                var fields = await descriptor.BuildFieldsAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);
                await provisioner.EnsureAsync(descriptor.Id, descriptor.Name, fields, descriptor.SubmitLabel, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The failure is logged and the loop moves on, so one broken form does not stop
                // the others or startup.
                logger.LogError(ex, "The built-in form {FormId} ({Name}) could not be provisioned.", descriptor.Id, descriptor.Name);
            }
        }
    }

    /// <summary>
    /// Seeding is a one-time startup step, so there is nothing to stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
