using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Maintenance;

/// <summary>
/// The mobile app's top-bar slots for the maintenance status indicator and the maintenance switch.
/// </summary>
internal sealed class MaintenanceMobilePanelMenuProvider : IPanelMenuProvider
{
    /// <summary>
    /// The item only declares top-bar action slots. Each action is shown only to holders of its own
    /// mobile permission, and those permissions are separate from the web admin ones.
    /// </summary>
    public IEnumerable<PanelMenuItem> GetMenuItems() =>
    [
        new PanelMenuItem
        {
            Id = "mobile.chrome",
            PanelId = "mobile",
            DisplayName = "نوار بالای اپ",
            Order = 1000,
            Actions =
            [
                new PanelMenuAction("maintenance", "نشانگر وضعیت سرویس\u200Cدهی سایت",
                    "admin.mobile.maintenance.view"),
                new PanelMenuAction("maintenance-switch", "کلید روشن/خاموش حالت تعمیرات",
                    "admin.mobile.maintenance.manage")
            ]
        }
    ];
}
