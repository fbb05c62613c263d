/*
 * Theme constants: the default theme id, the query key for previewing a theme, and the permission
 * for managing themes.
 */
namespace Zenvavel.Framework.Web.Theming;

public static class ThemeConstants
{
    public const string DefaultThemeId = "default";

    public const string PreviewQueryKey = "previewTheme";

    /// <summary>Permission required to manage themes.</summary>
    public const string ManagePermission = "admin.themes.manage";
}
