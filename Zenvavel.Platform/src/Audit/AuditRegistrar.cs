using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Platform.Features.Audit;

// DI registration for the audit feature: permissions, menus, and the
// activity and system log services.
internal sealed class AuditRegistrar : IFeatureRegistrar
{
    /// <summary>
    /// Menus and permissions are registered unconditionally, so they appear even when the log
    /// services below are absent.
    /// </summary>
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IPermissionProvider, AuditPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, AuditAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider,
            Zenvavel.Platform.Features.Audit.Api.AuditApiSectionProvider>();
        zenvavel.Services.AddPanelMenu<AuditMobilePanelMenuProvider>();

        // The logging services need the database; skipped when no
        // connection string is configured.
        string? businessConnection =
            zenvavel.Configuration.GetConnectionString("zenvavel");
        // A missing or whitespace "zenvavel" connection string returns early, leaving
        // IActivityLogger, ISystemLogWriter and both query services unregistered.
        if (string.IsNullOrWhiteSpace(businessConnection))
        {
            return;
        }

        // Scoped to match the scoped PlatformDbContext and the per-request user and audit context.
        zenvavel.Services.AddScoped<IActivityLogger, Services.ActivityLogger>();
        zenvavel.Services.AddScoped<Services.AuditQueryService>();

        zenvavel.Services.AddScoped<ISystemLogWriter, Services.SystemLogWriter>();
        zenvavel.Services.AddScoped<Features.Audit.Services.SystemLogQueryService>();
    }
}
