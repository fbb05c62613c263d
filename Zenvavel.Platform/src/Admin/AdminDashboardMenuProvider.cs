using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Admin;

/// <summary>
/// Contributes the admin dashboard entry to the panel menu. The dashboard itself is a
/// controller action; the panel shell discovers this entry from the shared panel menu.
/// </summary>
internal sealed class AdminDashboardMenuProvider : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems() =>
    [
        new PanelMenuItem
        {
            // The Url must stay "/admin": DashboardController leaves this exact URL out of its own
            // cards.
            Id = "dashboard",
            DisplayName = "داشبورد",
            Icon = "bi-speedometer2",
            Url = "/admin",
            Order = 0,
            RequiredPermission = "admin.dashboard.access",
        },
    ];
}
