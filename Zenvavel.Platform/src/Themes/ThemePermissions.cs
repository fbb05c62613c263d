namespace Zenvavel.Platform.Features.Themes;

/// <summary>Permission keys contributed by the themes feature folder.</summary>
public static class ThemePermissions
{
    /// <summary>Category for theme administration.</summary>
    public const string Category = "Themes";

    /// <summary>Theme selection, variant selection, preview, and settings.</summary>
    public const string Manage = "admin.themes.manage";

    /// <summary>Installing a frontend theme from a PPM package.</summary>
    public const string Install = "admin.themes.install";
}
