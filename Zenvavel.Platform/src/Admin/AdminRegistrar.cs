using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Platform.Features.Admin;

/// <summary>
/// Registers the Admin feature: its permission and its top-level dashboard entry.
/// </summary>
internal sealed class AdminRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // The permission provider is registered as well, so the permission the menu entry requires
        // is defined.
        zenvavel.Services.AddSingleton<IPermissionProvider, AdminPermissionProvider>();
        zenvavel.Services.AddPanelMenu<AdminDashboardMenuProvider>();
    }
}
