/*
 * Registers the media feature with the service container: three library permissions, admin menu
 * entries under the tools and settings groups, and the toolchain settings API section.
 * MediaRegistrar.Register binds MediaOptions from the Zenvavel:Media section and adds the provider
 * singletons in every case. It adds the library state, layout, media, image, synchronizer and
 * elFinder services, plus the widget and upload adapters, only when the zenvavel connection string
 * is non-blank. The permission and menu providers hold no state and build new lists on each call.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Media;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Platform.Features.Media.Services;
using Zenvavel.Platform.Features.Media.Toolchain.Api;

namespace Zenvavel.Platform.Features.Media;

/// <summary>
/// Declares three media permission keys, all in the Content group; content.media.view is also the
/// key the media library menu entry requires.
/// </summary>
internal sealed class MediaPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("content.media.view", "Browse the media library", "Content"),
        new("content.media.manage", "Upload, organize, and edit media", "Content"),
        new("content.media.delete", "Permanently delete media", "Content")
    ];
}

/// <summary>
/// Returns two groups, tools and settings, whose children link to the media library and to the
/// player and toolchain settings pages; the settings pages require admin.settings.manage rather
/// than a content.media key.
/// </summary>
internal sealed class MediaAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new()
        {
            Id = "tools",
            DisplayName = "ابزارها",
            Icon = "ri-tools-line",
            Order = 620,
            Children =
            [
                new AdminMenuItem { Id = "media", DisplayName = "رسانه\u200cها", Icon = "ri-image-line", Url = "/admin/media", Order = 10, RequiredPermission = "content.media.view" }
            ]
        },
        // the setting lives inside the setting section
        new()
        {
            Id = "settings", DisplayName = "تنظیمات", Icon = "bi-gear", Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    // The two settings children use orders 22 and 23, so the player page comes
                    // just before the toolchain page within the settings group.
                    Id = "settings.media-player",
                    DisplayName = "پلیر ویدیو",
                    Icon = "bi-play-btn",
                    Url = "/admin/media/player",
                    Order = 22,
                    RequiredPermission = "admin.settings.manage"
                },
                new AdminMenuItem
                {
                    Id = "settings.media-toolchain",
                    DisplayName = "ابزار پردازش ویدیو",
                    Icon = "bi-cpu",
                    Url = "/admin/media/toolchain",
                    Order = 23,
                    RequiredPermission = "admin.settings.manage"
                }
            ]
        }
    ];
}

/// <summary>
/// Called once at composition time; everything it adds is a service registration, and nothing is
/// resolved here.
/// </summary>
internal sealed class MediaRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Options are registered unconditionally, before the connection
        // string decides whether the media services are added.
        zenvavel.Services
            .AddOptions<MediaOptions>()
            .Bind(zenvavel.Configuration.GetSection("Zenvavel:Media"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        // These three providers are registered whether or not the connection string is set.
        zenvavel.Services.AddSingleton<IPermissionProvider, MediaPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, MediaAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, MediaToolchainApiSectionProvider>();

        // Without the "zenvavel" connection string none of the library services below exist, so
        // anything resolving MediaService or ElFinderService would fail to resolve.
        if (!string.IsNullOrWhiteSpace(
                zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            // MediaLibraryState is the only singleton in this group; every other library service
            // here is scoped to a request.
            zenvavel.Services.AddSingleton<MediaLibraryState>();
            // TryAddScoped leaves any IMediaLibraryLayout registered earlier in place, so
            // SiteMediaLibraryLayout is used only when nothing else supplies a layout.
            zenvavel.Services.TryAddScoped<IMediaLibraryLayout, SiteMediaLibraryLayout>();
            zenvavel.Services.AddScoped<MediaService>();
            zenvavel.Services.AddScoped<MediaImageService>();
            zenvavel.Services.AddScoped<MediaLibrarySynchronizer>();
            zenvavel.Services.AddScoped<ElFinderService>();

            // These adapters plug the media library into the framework's widget, upload and lookup
            // interfaces; because they sit inside the check, those interfaces get no media
            // implementation without a connection string.
            zenvavel.Services.AddScoped<Zenvavel.Framework.Core.Widgets.IWidgetMediaProvider, WidgetMediaProvider>();
            zenvavel.Services.AddScoped<Zenvavel.Framework.Core.Storage.IUploadInspector, MediaUploadInspector>();
            zenvavel.Services.AddScoped<Zenvavel.Framework.Core.Widgets.IWidgetLookupProvider, Zenvavel.Platform.Features.Media.Player.Services.MediaVideoLookupProvider>();
        }
    }
}
