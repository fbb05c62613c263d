using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Settings;

/// <summary>
/// مجوزهای هر بخشِ موبایلی را از روی کاتالوگ یکپارچه تنظیمات
/// می‌سازد؛ بخش‌های بدون دسترسی موبایلی کنار گذاشته می‌شوند.
/// </summary>
internal sealed class SettingsSectionPermissionProvider(
    IApiSettingsSectionRegistry sections) : IPermissionProvider
{
    private const string Group = "تنظیمات سایت در اپ موبایل";

    /// <summary>
    /// Permissions are produced lazily, so each enumeration walks the section catalogue again and
    /// starts with a fresh duplicate set.
    /// </summary>
    public IEnumerable<PermissionDefinition> GetPermissions()
    {
        // هر مجوز فقط یک بار تعریف می‌شود، حتی اگر چند بخش آن را بخواهند؛
        // وقتی داخل یک بخش هم اقدامی دارد، مجوز خودش هم تعریف می‌شود.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var descriptor in sections.All)
        {
            var mobile = descriptor.Mobile;
            if (mobile is null)
            {
                continue;
            }

            if (declared.Add(mobile.ReadPermission))
            {
                yield return new PermissionDefinition(
                    mobile.ReadPermission,
                    mobile.ReadPermissionTitle,
                    Group);
            }

            if (declared.Add(mobile.WritePermission))
            {
                yield return new PermissionDefinition(
                    mobile.WritePermission,
                    mobile.WritePermissionTitle,
                    Group);
            }

            // A descriptor with mobile access may have no registered section; its read and write
            // permissions are still declared, only its actions are skipped.
            var section = sections.Find(descriptor.Key);
            if (section is null)
            {
                continue;
            }

            foreach (var action in section.Actions)
            {
                // Actions without a mobile permission, or whose permission is already declared
                // (even as some section's read or write permission), add nothing.
                if (action.MobilePermission is not { } permission
                    || !declared.Add(permission))
                {
                    continue;
                }

                yield return new PermissionDefinition(
                    permission,
                    $"{action.Title} — {descriptor.Title} (اپ موبایل)",
                    Group);
            }
        }
    }
}
