/*
 * Registers the Pages feature with the application's service container. The admin menu and
 * permission definitions are added as singletons in every case. The data services, the framework
 * integrations and the hosted scheduled publisher are added only when a "zenvavel" connection
 * string is configured. The menu's child entries are gated by permission keys that the permission
 * provider declares, so both lists must spell each key identically.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Framework.Web.PageBuilder;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages;

/// <summary>
/// Supplies one top-level "pages" group with three children. Only the children carry a
/// RequiredPermission; the group itself sets none.
/// </summary>
internal sealed class PagesAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "pages",
            DisplayName = "برگه‌ها",
            Icon = "ri-pages-line",
            Order = 100,
            Children =
            [
                new AdminMenuItem
                {
                    // Child ids are the parent id plus a dotted suffix. The trash entry reuses the
                    // list URL with a status=trash query string rather than having its own path.
                    Id = "pages.all",
                    DisplayName = "همهٔ برگه‌ها",
                    Icon = "ri-file-list-2-line",
                    Url = "/admin/pages",
                    Order = 10,
                    RequiredPermission = "content.pages.view",
                },
                new AdminMenuItem
                {
                    Id = "pages.create",
                    DisplayName = "افزودن برگه",
                    Icon = "ri-add-circle-line",
                    Url = "/admin/pages/create",
                    Order = 20,
                    RequiredPermission = "content.pages.manage",
                },
                new AdminMenuItem
                {
                    Id = "pages.trash",
                    DisplayName = "زباله‌دان",
                    Icon = "ri-delete-bin-line",
                    Url = "/admin/pages?status=trash",
                    Order = 60,
                    RequiredPermission = "content.pages.delete",
                },
            ],
        },
    ];
}

/// <summary>
/// Declares seven page permissions, all in the "Content" group. The admin menu checks view, manage
/// and delete by exact string, so renaming a key here without updating the menu would break that
/// gating.
/// </summary>
internal sealed class PagesPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("content.pages.view", "View pages", "Content"),
        new("content.pages.manage", "Create and edit page drafts", "Content"),
        new("content.pages.publish", "Publish and change published page status", "Content"),
        new("content.pages.read_private", "Read private pages on the public site", "Content"),
        new("content.pages.assign_author", "Assign pages to another author", "Content"),
        new("content.pages.delete", "Move, restore, and permanently delete pages", "Content"),
        new("content.pages.custom_js", "Edit per-page custom JavaScript (high trust)", "Content"),
    ];
}

internal sealed class PagesRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // These two are registered before the connection-string check, so the permission catalogue
        // and the admin menu entries still exist when no database is configured.
        zenvavel.Services.AddSingleton<IPermissionProvider, PagesPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, PagesAdminMenuProvider>();

        // With no "zenvavel" connection string, none of the data services or the hosted publisher
        // are registered, and the feature's pages cannot resolve them.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // This is ASP.NET Core Identity's password hasher, typed on Page rather than on a user
        // type.
        zenvavel.Services.AddScoped<IPasswordHasher<Page>, PasswordHasher<Page>>();
        zenvavel.Services.AddScoped<PageAuthorService>();
        zenvavel.Services.AddScoped<PageSlugService>();
        zenvavel.Services.AddScoped<PagePublicationService>();
        zenvavel.Services.AddScoped<PageRevisionService>();
        zenvavel.Services.AddScoped<PageAutosaveService>();
        zenvavel.Services.AddScoped<PageScheduledPublisher>();
        zenvavel.Services.AddScoped<PagePasswordAccessService>();
        zenvavel.Services.AddScoped<PageService>();
        zenvavel.Services.AddScoped<PageAdminQueryService>();
        zenvavel.Services.AddScoped<PageAdminCommandService>();
        zenvavel.Services.AddScoped<PageContentService>();
        // Each of these maps a shared framework contract to a page implementation, covering
        // comment targets, the page builder context, public routing, sitemap entries and
        // navigation-menu sources.
        zenvavel.Services.AddScoped<IContentCommentTargetProvider, PageCommentTargetProvider>();
        zenvavel.Services.AddScoped<IPageBuilderPageContext, PageBuilderPageContext>();
        zenvavel.Services.AddScoped<IContentRouteHandler, PageRouteHandler>();
        zenvavel.Services.AddScoped<ISitemapProvider, PagesSitemapProvider>();
        zenvavel.Services.AddScoped<IMenuItemSourceProvider, PageMenuItemSourceProvider>();
        // AddHostedService registers the publisher with an application-wide lifetime, while every
        // service above is scoped.
        zenvavel.Services.AddHostedService<ScheduledPagePublisherHostedService>();
    }
}
