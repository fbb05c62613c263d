namespace Zenvavel.Platform.Features.Panels;

/// <summary>Permission keys contributed by the panels feature folder.</summary>
public static class MyPanelPermissions
{
    /// <summary>Permission category for My panel access.</summary>
    public const string Category = "My panel";

    /// <summary>Signed-in account panel access.</summary>
    public const string DashboardAccess = "my.dashboard.access";
}
