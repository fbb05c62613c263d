/*
 * Registers the member panel with the composition builder: a singleton permission provider that
 * declares the dashboard permission, and a menu provider that contributes the panel's dashboard
 * entry.
 */
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;

namespace Zenvavel.Platform.Features.Panels;

internal sealed class PanelsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IPermissionProvider, MyPanelPermissionProvider>();
        zenvavel.Services.AddPanelMenu<MyPanelMenuProvider>();
    }
}

internal sealed class MyPanelPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        // Same permission name that DashboardController requires; the last argument lists the
        // Member role.
        yield return new PermissionDefinition(
            "my.dashboard.access",
            "Access the My panel dashboard",
            "My panel",
            new[] { "Member" });
    }
}

internal sealed class MyPanelMenuProvider : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems()
    {
        // Points at /my, which DashboardController leaves out of its cards, and requires the same
        // permission as the controller.
        yield return new PanelMenuItem
        {
            Id = "my.dashboard",
            PanelId = "my",
            DisplayName = "داشبورد",
            Icon = "bi-speedometer2",
            Url = "/my",
            Order = 0,
            RequiredPermission = "my.dashboard.access",
        };
    }
}
