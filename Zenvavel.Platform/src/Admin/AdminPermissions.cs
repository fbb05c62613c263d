namespace Zenvavel.Platform.Features.Admin;

/// <summary>Permission keys contributed by the admin feature folder.</summary>
public static class AdminPermissions
{
    /// <summary>Permission category for admin shell and access rules.</summary>
    public const string Category = "Administration";

    /// <summary>Admin dashboard access.</summary>
    public const string DashboardAccess = "admin.dashboard.access";

    /// <summary>Site settings management.</summary>
    public const string SettingsManage = "admin.settings.manage";
}
