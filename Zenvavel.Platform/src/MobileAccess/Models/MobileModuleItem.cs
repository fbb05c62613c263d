/*
 * One module entry, used in both the plugin and theme lists of MobileModuleStatus.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileModuleItem(
    string Kind,
    string Id,
    string Name,
    string Version,
    string State,
    string LicenseTier,
    string Distribution,
    bool HasError
);
