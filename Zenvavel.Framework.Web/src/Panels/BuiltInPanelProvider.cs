/*
 * Supplies the framework's two fixed panels, an admin panel rooted at /admin and a user account
 * panel rooted at /my, each gated by its own access permission.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Framework.Web.Panels;

/// <summary>
/// The panels the framework itself ships.
/// </summary>
internal sealed class BuiltInPanelProvider : IPanelProvider
{
    /// <summary>
    /// The expression body builds a fresh two-item collection on every call.
    /// </summary>
    public IEnumerable<PanelDescriptor> GetPanels() =>
    [
        new PanelDescriptor
        {
            // Admin sorts first with Order 0 and, unlike the account panel, forbids theme view
            // overrides and leaves IsCultureAware unset.
            Id = "admin", Area = "Admin", DisplayName = "پنل مدیریت",
            HomeUrl = "/admin", AccessPermission = "admin.dashboard.access",
            MenuLabel = "منو", AllowThemeMenuContributions = true,
            AllowThemeViewOverrides = false, Order = 0
        },
        new PanelDescriptor
        {
            Id = "my", Area = "My", DisplayName = "پنل کاربری",
            HomeUrl = "/my", AccessPermission = "my.dashboard.access",
            MenuLabel = "حساب من", AllowThemeMenuContributions = true,
            AllowThemeViewOverrides = true, IsCultureAware = true, Order = 10
        }
    ];
}
