namespace Zenvavel.Platform.Features.MobileAccess;

/// <summary>Permission keys contributed by the MobileAccess feature folder.</summary>
/// <remarks>Separate keys because exposing Zenvavel is a network and security act under the administrator's own account, not just another view in the admin panel.</remarks>
public static class MobileAccessPermissions
{
    /// <summary>Permission category for mobile access.</summary>
    public const string Category = "API و سرویس‌ها";

    /// <summary>Administrative control of the area itself: pairing, endpoint, and revocation.</summary>
    public const string Manage = "admin.mobile.manage";

    /// <summary>Administrative access to the dedicated mobile API surface.</summary>
    public const string Connect = "admin.mobile.connect";

    /// <summary>The reduced-version site a device renders as.</summary>
    public const string SiteStatus = "admin.mobile.status.view";

    /// <summary>The device-token registry and push delivery.</summary>
    public const string Notifications = "admin.mobile.notifications.view";

    /// <summary>
    /// These are read and access grants for the app's preference and screen areas. They are
    /// separate from Manage and Connect.
    /// </summary>
    public const string Preferences = "admin.mobile.preferences.view";
    /// <summary>
    /// Covers reaching screens in the app. Each plugin screen is listed under ScreenCategory with a
    /// grant key of its own.
    /// </summary>
    public const string Screens = "admin.mobile.screens.access";

    /// <summary>Category under which every plugin-registered screen grant is listed.</summary>
    /// <remarks>
    /// Fixed rather than derived from the plugin, because the registry keys grants
    /// by *permission*, and two plugins cannot share one key.
    /// </remarks>
    public const string ScreenCategory = "صفحه‌های افزونه‌ها در اپ موبایل";

    /// <summary>
    /// A read grant for the site list in the app. It gives no administrative control over the
    /// sites.
    /// </summary>
    public const string Sites = "admin.mobile.sites.view";
}
