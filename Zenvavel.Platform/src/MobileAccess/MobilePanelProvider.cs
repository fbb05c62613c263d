/*
 * Registers the single mobile panel in the Mobile area. It is entered at /mobile, gated by
 * admin.mobile.connect, and themes may neither add menu items to it nor override its views.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.MobileAccess;

internal sealed class MobilePanelProvider : IPanelProvider
{
    public IEnumerable<PanelDescriptor> GetPanels()
    {
        yield return new PanelDescriptor
        {
            Id = "mobile",
            Area = "Mobile",
            DisplayName = "اپ موبایل",
            HomeUrl = "/mobile",
            AccessPermission = "admin.mobile.connect",
            MenuLabel = "منوی اپ",
            AllowThemeMenuContributions = false,
            AllowThemeViewOverrides = false,
            Order = 100
        };
    }
}
