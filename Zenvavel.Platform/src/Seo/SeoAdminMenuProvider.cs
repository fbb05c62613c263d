/*
 * Supplies the admin navigation tree for SEO: a top-level settings group holds a nested SEO group
 * with two linked pages, and each page is gated by a permission. Every call builds the tree again
 * as new objects.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Seo;

internal sealed class SeoAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
        =>
        [
            new()
            {
                // The outer and middle nodes set no Url or RequiredPermission, so only the two
                // leaves link to pages.
                Id = "settings",
                DisplayName = "تنظیمات",
                Icon = "bi-gear",
                Order = 800,
                Children =
                [
                    new()
                    {
                        Id = "seo",
                        DisplayName = "مدیریت سئو",
                        Icon = "ri-search-eye-line",
                        Order = 25,
                        Children =
                        [
                            new()
                            {
                                // These RequiredPermission strings are the same two names that
                                // SeoPermissionProvider declares; renaming one side alone breaks
                                // the pairing.
                                Id = "seo.settings",
                                DisplayName = "تنظیمات سئو",
                                Icon = "ri-settings-4-line",
                                Url = "/admin/seo",
                                Order = 10,
                                RequiredPermission = "content.seo.manage",
                            },
                            new()
                            {
                                Id = "seo.redirects",
                                DisplayName = "تغییر مسیرها",
                                Icon = "ri-route-line",
                                Url = "/admin/seo/redirects",
                                Order = 20,
                                RequiredPermission = "content.seo.redirects",
                            },
                        ],
                    },
                ],
            },
        ];
}
