/*
 * Groups the plugin and theme entries with the active theme id, which may be null.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileModuleStatus(
    string? ActiveThemeId,
    IReadOnlyList<MobileModuleItem> Plugins,
    IReadOnlyList<MobileModuleItem> Themes
);
