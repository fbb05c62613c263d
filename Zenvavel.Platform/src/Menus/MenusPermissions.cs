namespace Zenvavel.Platform.Features.Menus;

/// <summary>Permission keys contributed by the menus feature folder.</summary>
public static class MenusPermissions
{
    /// <summary>Permission category for menu administration.</summary>
    public const string Category = "Menus";

    /// <summary>Menu and item mutation.</summary>
    public const string Manage = "admin.menus.manage";
}
