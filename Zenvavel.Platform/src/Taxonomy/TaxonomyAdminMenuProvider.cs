/*
 * Supplies the admin sidebar with one top-level "posts" group holding two child links, categories
 * and tags, each tagged with the content.taxonomy.view permission that TaxonomyPermissionProvider
 * declares.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Taxonomy;

internal sealed class TaxonomyAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "posts",
            DisplayName = "مطالب",
            Icon = "ri-article-line",
            Order = 110,
            Children =
            [
                new AdminMenuItem
                {
                    // The two children point at the same admin route and differ only in the final
                    // segment, category or tag. These segments are the same taxonomy names that
                    // TaxonomyRegistrar passes to its two menu item sources.
                    Id = "posts.categories",
                    DisplayName = "دسته‌ها",
                    Icon = "ri-folders-line",
                    Url = "/admin/taxonomy/category",
                    Order = 30,
                    RequiredPermission = "content.taxonomy.view"
                },
                new AdminMenuItem
                {
                    Id = "posts.tags",
                    DisplayName = "برچسب‌ها",
                    Icon = "ri-price-tag-3-line",
                    Url = "/admin/taxonomy/tag",
                    Order = 40,
                    RequiredPermission = "content.taxonomy.view"
                }
            ]
        }
    ];
}
