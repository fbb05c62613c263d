namespace Zenvavel.Platform.Features.Settings;

/// <summary>Permission keys contributed by the settings feature folder.</summary>
public static class SettingsPermissions
{
    /// <summary>Permission category for settings administration.</summary>
    public const string Category = "Settings";

    /// <summary>Category containing every settings section exposed through the mobile API.</summary>
    /// <remarks>One category spans all of them, so the module picker shows the sections together.</remarks>
    public const string MobileSectionCategory = "تنظیمات سایت در اپ موبایل";

    /// <summary>Permission to manage site settings.</summary>
    /// <remarks>
    /// Category <see cref="Category"/>. RBAC grants are expanded with the same
    /// wildcard rules used for every permission key; treat this exactly like <c>content.*.manage</c> keys.
    /// </remarks>
    public const string Manage = "admin.settings.manage";
    /// <summary>
    /// Each mobile settings section has its own view and manage pair. All of them are listed
    /// together under MobileSectionCategory.
    /// </summary>
    public const string MobileManage = "admin.mobile.settings.manage";
    public const string MobileSiteView = "admin.mobile.settings.site.view";
    public const string MobileSiteManage = "admin.mobile.settings.site.manage";
    public const string MobileErrorsView = "admin.mobile.settings.errors.view";
    public const string MobileErrorsManage = "admin.mobile.settings.errors.manage";
    public const string MobileRevisionsView = "admin.mobile.settings.revisions.view";
    /// <summary>
    /// A manage key grants nothing of view through this file; any link between the two comes from
    /// the grant rules.
    /// </summary>
    public const string MobileRevisionsManage = "admin.mobile.settings.revisions.manage";
}
