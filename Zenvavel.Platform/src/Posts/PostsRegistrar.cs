/*
 * Registers the posts feature with the dependency injection container. Post type registries, the
 * editor panel registry, permissions, the admin menu, endpoint mapping and reserved path checks
 * are always registered as singletons. Every database-backed service, comment adapter, sitemap
 * source and background worker is added only when a "zenvavel" connection string is present.
 * Without one, the routes and menu still exist but nothing is registered to serve their data.
 */
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Navigation;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Content;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Platform.Features.Posts;

internal sealed class PostsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // These registrations come before the connection string check on purpose.
        // PostEndpointConfigurator and PostReservedPathProvider need IPostTypeRegistry, and they
        // are registered even when no database is configured.
        zenvavel.Services.AddSingleton<IPostTypeProvider, CorePostTypeProvider>();
        zenvavel.Services.AddSingleton<IPostTypeRegistry, PostTypeRegistry>();
        zenvavel.Services.AddSingleton<IPostEditorPanelRegistry, PostEditorPanelRegistry>();
        zenvavel.Services.AddSingleton<IPermissionProvider, PostsPermissionProvider>();
        zenvavel.Services.AddPanelMenu<PostsPanelMenuProvider>();
        zenvavel.Services.AddSingleton<IEndpointConfigurator, PostEndpointConfigurator>();
        zenvavel.Services.AddSingleton<IReservedContentPathProvider, PostReservedPathProvider>();

        // With no "zenvavel" connection string, or one that is only whitespace, none of the scoped
        // data services or hosted publishers below are registered.
        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // This is the Identity password hasher bound to the Post type. It is scoped like the rest
        // of the database-backed services.
        zenvavel.Services.AddScoped<IPasswordHasher<Post>, PasswordHasher<Post>>();
        zenvavel.Services.AddScoped<PostAuthorService>();
        zenvavel.Services.AddScoped<PostSlugService>();
        zenvavel.Services.AddScoped<PostPublicationService>();
        zenvavel.Services.AddScoped<PostRevisionService>();
        zenvavel.Services.AddScoped<PostAutosaveService>();
        zenvavel.Services.AddScoped<PostScheduledPublisher>();
        zenvavel.Services.AddScoped<PostEditorService>();
        zenvavel.Services.AddScoped<PostAdminQueryService>();
        zenvavel.Services.AddScoped<PostAdminCommandService>();
        zenvavel.Services.AddScoped<PostPasswordAccessService>();
        zenvavel.Services.AddScoped<PostContentService>();
        zenvavel.Services.AddScoped<PostArchiveService>();
        zenvavel.Services.AddScoped<PostFeedService>();
        zenvavel.Services.AddScoped<PostCommentService>();
        // These factories resolve the concrete PostCommentService from the same scope. So
        // IContentCommentService and IContentCommentAuthoring share one instance per scope rather
        // than creating two. If PostCommentService itself were not registered above, both lookups
        // would throw.
        zenvavel.Services.AddScoped<IContentCommentService>(static services => services.GetRequiredService<PostCommentService>());
        zenvavel.Services.AddScoped<IContentCommentAuthoring>(static services => services.GetRequiredService<PostCommentService>());
        zenvavel.Services.AddScoped<IContentCommentTargetProvider, PostCommentTargetProvider>();
        zenvavel.Services.AddScoped<PostCommentAdminService>();
        // IContentCommentPurger likewise forwards to the scoped PostCommentAdminService instance,
        // so the interface and the concrete class share one instance per scope.
        zenvavel.Services.AddScoped<IContentCommentPurger>(static services =>
            services.GetRequiredService<PostCommentAdminService>());
        zenvavel.Services.AddScoped<IWidgetPostProvider, PostWidgetProvider>();
        zenvavel.Services.AddScoped<IMenuItemSourceProvider, PostMenuItemSourceProvider>();
        zenvavel.Services.AddScoped<IContentRouteHandler, PostRouteHandler>();
        zenvavel.Services.AddScoped<IFrontPageSource, PostArchiveFrontPageSource>();
        // Three ISitemapProvider implementations are registered. Resolving
        // IEnumerable<ISitemapProvider> yields all three in this order, while resolving a single
        // ISitemapProvider gives only the last one, PostAuthorSitemapProvider.
        zenvavel.Services.AddScoped<ISitemapProvider, PostSitemapProvider>();
        zenvavel.Services.AddScoped<ISitemapProvider, PostArchiveSitemapProvider>();
        zenvavel.Services.AddScoped<ISitemapProvider, PostAuthorSitemapProvider>();
        // Both hosted services start with the host, and only when the connection string check
        // above has passed.
        zenvavel.Services.AddHostedService<PostTaxonomyBackfillHostedService>();
        zenvavel.Services.AddHostedService<ScheduledPostPublisherHostedService>();
    }
}
