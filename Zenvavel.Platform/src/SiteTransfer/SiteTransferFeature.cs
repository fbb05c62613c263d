/*
 * Registers the site transfer feature with the host: its three permissions and an admin menu entry
 * always. When the "zenvavel" connection string is present, it also registers the scoped grant,
 * receive and send services, a named HTTP client with a ten-minute timeout, and a startup sweeper.
 * The sweeper runs once when the host starts. It opens its own scope to resolve the receive
 * service, asks it to close stalled transfers and logs the count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.SiteTransfer.Domain;
using Zenvavel.Platform.Features.SiteTransfer.Services;

namespace Zenvavel.Platform.Features.SiteTransfer;

/// <summary>
/// ثبت بخش انتقال سایت: مجوزها، آیتم منو، خدمات و وظیفهٔ نگهداری انتقال‌های ناتمام.
/// </summary>
/// <remarks>
/// اگر رشتهٔ اتصال پایگاه‌داده تنظیم نشده باشد، فقط مجوزها و منو ثبت می‌شوند.
/// </remarks>
internal sealed class SiteTransferRegistrar : IFeatureRegistrar
{
    /// <inheritdoc />
    public void Register(IZenvavelBuilder zenvavel)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);

        zenvavel.Services.AddSingleton<IPermissionProvider, SiteTransferPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, SiteTransferAdminMenuProvider>();

        // A missing, empty or whitespace connection string stops registration here, so none of the
        // data services, the HTTP client or the sweeper are added.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        zenvavel.Services.AddScoped<TransferGrantService>();
        zenvavel.Services.AddScoped<TransferReceiveService>();
        zenvavel.Services.AddScoped<TransferSendService>();

        // موکل نام‌دار انتقال با مهلت زمانی ۱۰ دقیقه.
        zenvavel.Services.AddHttpClient("zenvavel-site-transfer", client => client.Timeout = TimeSpan.FromMinutes(10));
        zenvavel.Services.AddHostedService<TransferSweeperHostedService>();
    }
}

/// <summary>مجوزهای بخش.</summary>
internal sealed class SiteTransferPermissionProvider : IPermissionProvider
{
    /// <inheritdoc />
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new PermissionDefinition("admin.transfers.view", "View site transfers", "System"),
        new PermissionDefinition("admin.transfers.send", "Send this site to another site", "System"),
        new PermissionDefinition("admin.transfers.receive", "Accept a transfer from another site", "System"),
    ];
}

/// <summary>
/// آیتم منو.
/// </summary>
internal sealed class SiteTransferAdminMenuProvider : IAdminMenuProvider
{
    /// <inheritdoc />
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            // The transfer link is placed as a child under this configuration parent, which sorts
            // at 750 among top-level items.
            Id = "system-config",
            DisplayName = "پیکربندی",
            Icon = "bi-sliders",
            Order = 750,
            Children =
            [
                new AdminMenuItem
                {
                    // The child entry is gated on the view permission declared by the permission
                    // provider above.
                    Id = "site-transfer",
                    DisplayName = "انتقال سایت",
                    Icon = "bi-arrow-left-right",
                    Url = "/admin/transfers",
                    Order = 75,
                    RequiredPermission = "admin.transfers.view",
                },
            ],
        },
    ];
}

/// <summary>
/// نگهداری انتقال‌هایی که در نیمه مانده‌اند.
/// </summary>
/// <remarks>
/// در آغاز برنامه یک بار انتقال‌های ناتمام را می‌بندد و شمار آن‌ها را در گزارش می‌نویسد.
/// </remarks>
internal sealed class TransferSweeperHostedService : IHostedService
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly ILogger<TransferSweeperHostedService> logger;

    /// <summary>سازندهٔ سرویس.</summary>
    public TransferSweeperHostedService(
        IServiceScopeFactory scopeFactory,
        ILogger<TransferSweeperHostedService> logger)
    {
        this.scopeFactory = scopeFactory;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A hosted service is a singleton while the receive service is scoped, so a fresh
            // async scope is created for this single run and disposed when it ends.
            await using var scope = this.scopeFactory.CreateAsyncScope();
            // GetService returns null rather than throwing when the service is not registered, and
            // in that case the sweep is skipped quietly.
            var service = scope.ServiceProvider.GetService<TransferReceiveService>();
            if (service is null)
            {
                return;
            }

            var closed = await service.SweepAsync(cancellationToken).ConfigureAwait(false);
            // A log line is written only when at least one transfer was closed.
            if (closed > 0)
            {
                this.logger.LogInformation(
                    "{Count} stalled site transfers were closed at startup.", closed);
            }
        }
        catch (Exception exception)
        {
            this.logger.LogWarning(exception, "Stalled site transfers could not be swept at startup.");
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
