/*
 * Defines the mobile permission set and wires the mobile feature into the service container. The
 * registrar first adds the registrations that need no database: permissions, menus, the panel and
 * the app-download service. It then adds the stateful services and the global device proof filter
 * only when the connection-string check passes, so the order of these two blocks matters.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess;

internal sealed class MobileAccessPermissionProvider : IPermissionProvider
{
    /// <summary>
    /// Yields seven permissions, all under the same category string. Six of them are the keys used
    /// by the mobile panel and its menus, such as admin.mobile.connect for panel access.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        yield return new PermissionDefinition(
            "admin.mobile.manage",
            "مدیریت دستگاه‌های متصل موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.connect",
            "اجازهٔ اتصال حساب به اپ موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.status.view",
            "دیدن وضعیت سایت در اپ موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.notifications.view",
            "دیدن آیکون اعلان‌ها در اپ موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.preferences.view",
            "باز کردن تنظیمات خود اپ موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.sites.view",
            "دیدن و تعویض سایت‌ها در اپ موبایل",
            "API و سرویس‌ها");
        yield return new PermissionDefinition(
            "admin.mobile.screens.access",
            "دیدن صفحه‌های افزونه‌ها در اپ موبایل",
            "API و سرویس‌ها");
    }
}

internal sealed class MobileAccessRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Rejects a null builder before its Services and Configuration are read.
        ArgumentNullException.ThrowIfNull(zenvavel);

        IServiceCollection services = zenvavel.Services;

        // Registering IPermissionProvider twice keeps both registrations, so the screens provider
        // added below sits alongside this one. Resolving the enumerable returns both, while a
        // single resolve returns the last one registered.
        services.AddSingleton<IPermissionProvider, MobileAccessPermissionProvider>();
        services.AddSingleton<IAdminMenuProvider, MobileAccessAdminMenuProvider>();
        services.AddPanelProvider<MobilePanelProvider>();
        services.AddPanelMenu<MobilePanelMenuProvider>();
        services.AddPanelMenu<Zenvavel.Platform.Features.MobileAccess.Screens.MobileScreensPanelMenuProvider>();
        services.AddSingleton<IPermissionProvider, Zenvavel.Platform.Features.MobileAccess.Screens.MobileScreenPermissionProvider>();
        // The download service is registered before the connection-string check, so the public app
        // list is available even without a database.
        services.AddScoped<MobileAppDownloadService>();

        // Without the "zenvavel" connection string, pairing, devices, status and the device proof
        // filter are not registered at all.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // The guard and validator are singletons, shared across all requests. The pairing, device
        // and status services are created once per request scope.
        services.AddSingleton<MobileProofReplayGuard>();
        services.AddSingleton<MobileDeviceProofValidator>();
        services.AddScoped<MobilePairingService>();
        services.AddScoped<MobileDeviceService>();
        services.AddScoped<MobileSiteStatusService>();
        // The filter must be registered here because AddService resolves it from the request's
        // services when an action runs. Without this registration, resolving it would throw.
        services.AddScoped<Zenvavel.Platform.Features.MobileAccess.Security.MobileDeviceProofFilter>();

        services.Configure<Microsoft.AspNetCore.Mvc.MvcOptions>(options =>
            options.Filters.AddService<Zenvavel.Platform.Features.MobileAccess.Security.MobileDeviceProofFilter>());
    }
}
