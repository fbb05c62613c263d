/*
 * Supplies the admin panel menu entries for posts. There is one top-level "posts" group at order
 * 110 with four children ordered 10, 20, 50 and 60. Each child carries the permission needed to
 * see it. Each also lists actions, each pairing an action id and label with its own permission.
 * The expression body builds a new list of new items on every call, so callers can change what
 * they get without affecting later calls.
 */
using Zenvavel.Framework.Core.Panels;

namespace Zenvavel.Platform.Features.Posts;

internal sealed class PostsPanelMenuProvider : IPanelMenuProvider
{
    public IEnumerable<PanelMenuItem> GetMenuItems() =>
    [
        new()
        {
            Id = "posts",
            DisplayName = "مطالب",
            Icon = "ri-article-line",
            Order = 110,
            Children =
            [
                new PanelMenuItem
                {
                    // Every child URL sits under "/admin/posts", and each child's
                    // RequiredPermission is separate from its actions' permissions. For example, a
                    // user holding only "content.posts.view" sees this item, but not the create,
                    // publish or delete actions, which need their own permissions.
                    Id = "posts.all",
                    DisplayName = "همه مطالب",
                    Icon = "ri-file-list-3-line",
                    Url = "/admin/posts",
                    Order = 10,
                    RequiredPermission = "content.posts.view",
                    Actions =
                    [
                        new PanelMenuAction("create", "افزودن مطلب", "content.posts.manage"),
                        new PanelMenuAction("publish", "انتشار", "content.posts.publish"),
                        new PanelMenuAction("delete", "حذف", "content.posts.delete")
                    ]
                },
                new PanelMenuItem
                {
                    Id = "posts.create",
                    DisplayName = "افزودن مطلب",
                    Icon = "ri-add-circle-line",
                    Url = "/admin/posts/create",
                    Order = 20,
                    RequiredPermission = "content.posts.manage",
                    Actions =
                    [
                        new PanelMenuAction("publish", "انتشار", "content.posts.publish"),
                        new PanelMenuAction("assignAuthor", "تغییر نویسنده", "content.posts.assign_author")
                    ]
                },
                new PanelMenuItem
                {
                    Id = "posts.comments",
                    DisplayName = "دیدگاه‌ها",
                    Icon = "ri-chat-3-line",
                    Url = "/admin/posts/comments",
                    Order = 50,
                    RequiredPermission = "content.comments.moderate",
                    Actions =
                    [
                        new PanelMenuAction("settings", "تنظیمات دیدگاه", "content.comments.settings")
                    ]
                },
                new PanelMenuItem
                {
                    Id = "posts.authors",
                    DisplayName = "نویسندگان",
                    Icon = "ri-user-star-line",
                    Url = "/admin/posts/authors",
                    Order = 60,
                    RequiredPermission = "content.posts.view",
                    Actions =
                    [
                        new PanelMenuAction("assignAuthor", "واگذاری مطلب", "content.posts.assign_author")
                    ]
                }
            ]
        }
    ];
}
