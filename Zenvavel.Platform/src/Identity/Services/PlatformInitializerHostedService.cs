using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Tenancy;
using Zenvavel.Platform.Data;

namespace Zenvavel.Platform.Features.Identity.Services;

internal sealed class PlatformInitializerHostedService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IHostEnvironment _environment;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PlatformInitializerHostedService> _logger;

    public PlatformInitializerHostedService(
        IServiceProvider serviceProvider,
        IHostEnvironment environment,
        IConfiguration configuration,
        ILogger<PlatformInitializerHostedService> logger)
    {
        _serviceProvider = serviceProvider;
        _environment = environment;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The hosted service is a singleton, so scoped services such as the DbContext come from a
        // scope that lives only for this startup run.
        await using var scope = _serviceProvider.CreateAsyncScope();
        var services = scope.ServiceProvider;

        // Seeding reads and writes across every tenant, which row-level isolation
        // would hide. It is exempted for its whole scope and re-armed when this
        // scope is disposed.
        using (SiteRowSecurityMode.Exempt())
        {
            var dbContext = services.GetRequiredService<PlatformDbContext>();

            // Auto-migration defaults to on only in Development; elsewhere it must be enabled by
            // configuration, otherwise the schema is assumed current.
            if (_configuration.GetValue<bool>("Zenvavel:Database:AutoMigrate", _environment.IsDevelopment()))
            {
                _logger.LogInformation("Applying platform database migrations...");
                await dbContext.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
            }

            // Permissions are synced before seeding so the seeders see every declared permission
            // row; the newly added names are then passed to default-role seeding.
            var newPermissions = await services.GetRequiredService<PermissionSyncService>()
                .SyncAsync(cancellationToken)
                .ConfigureAwait(false);

            // The super administrator is seeded before the default roles; any failure here or
            // earlier propagates and stops host startup, unlike the two guarded steps below.
            await services.GetRequiredService<SuperAdminSeeder>()
                .SeedAsync(cancellationToken)
                .ConfigureAwait(false);

            await services.GetRequiredService<MemberRoleService>()
                .SeedDefaultRolesAsync(newPermissions, cancellationToken)
                .ConfigureAwait(false);

            // The external-login client secrets are decrypted into memory once, here. The
            // option delegates read that memory. If the load throws, external login simply
            // stays disabled; the password login path is unaffected.
            try
            {
                await services.GetRequiredService<ExternalLoginCredentialRefresher>()
                    .RefreshAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Loading the external sign-in credentials failed; external login stays disabled.");
            }

            // The row-level filters sit at the bottom of the query pipeline, where
            // the tenant services have no reach. They are armed only once the
            // database confirms it enforces them, so a missing role cannot make
            // pre-authentication reads of the setting table come back empty.
            try
            {
                // If the check throws or reports disabled, Enforced stays false and queries run
                // without the row-level filter for this process.
                if (await SiteRowSecurity.IsEnabledAsync(dbContext, cancellationToken).ConfigureAwait(false))
                {
                    services.GetRequiredService<SiteRowSecurityMode>().Enforced = true;
                    _logger.LogInformation("Row-level site isolation is enabled in the database; connections carry their site.");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Reading the row-level site isolation state failed; the database layer stays off for this process.");
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
