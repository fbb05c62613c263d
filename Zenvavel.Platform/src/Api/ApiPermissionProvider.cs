/*
 * Declares the single admin.api.manage permission that the API settings menu entry requires, with
 * null ImpliedPermissions.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Api;

internal sealed class ApiPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new(
            Name: "admin.api.manage",
            DisplayName: "مدیریت تنظیمات سرویس‌های API",
            Category: "API و سرویس‌ها",
            ImpliedPermissions: null),
    ];
}
