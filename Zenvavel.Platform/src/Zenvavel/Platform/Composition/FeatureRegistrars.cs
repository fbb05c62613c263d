/*
 * Builds the ordered list of feature registrars that composition consumes through
 * IFeatureRegistrar. Each using brings in the namespace of one registrar in the list, so adding a
 * feature means adding both a using and an entry. Registration order is not discovered by
 * scanning. It is the position of each entry in the collection expression, so where an entry sits
 * is a dependency decision.
 */
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Api;
using Zenvavel.Platform.Features.Admin;
using Zenvavel.Platform.Features.Audit;
using Zenvavel.Platform.Features.Backups;
using Zenvavel.Platform.Features.Editor;
using Zenvavel.Platform.Features.Forms;
using Zenvavel.Platform.Features.Geo;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Installer;
using Zenvavel.Platform.Features.Jobs;
using Zenvavel.Platform.Features.Maintenance;
using Zenvavel.Platform.Features.Media;
using Zenvavel.Platform.Features.Menus;
using Zenvavel.Platform.Features.MobileAccess;
using Zenvavel.Platform.Features.Developer;
using Zenvavel.Platform.Features.Localization;
using Zenvavel.Platform.Features.Notifications;
using Zenvavel.Platform.Features.PageBuilder;
using Zenvavel.Platform.Features.Panels;
using Zenvavel.Platform.Features.Pages;
using Zenvavel.Platform.Features.Plugins;
using Zenvavel.Platform.Features.Posts;
using Zenvavel.Platform.Features.Seo;
using Zenvavel.Platform.Features.Settings;
using Zenvavel.Platform.Features.Sms;
using Zenvavel.Platform.Features.SiteTransfer;
using Zenvavel.Platform.Features.SystemUpdate;
using Zenvavel.Platform.Features.Surface;
using Zenvavel.Platform.Features.Taxonomy;
using Zenvavel.Platform.Features.Themes;
using Zenvavel.Platform.Features.Widgets;
using Zenvavel.Platform.Features.Workflows;

namespace Zenvavel.Platform.Composition;

/// <summary>The explicit, deterministic feature manifest. It keeps registration independent of
/// assembly scanning. The installer is first so a fresh database can be initialized before later
/// providers query it.
/// Identity must run before MobileAccess and Admin: both contribute to the administration menu, so its
/// administrative sections must already exist when their providers are materialized.</summary>
internal static class FeatureRegistrars
{
    /// <summary>
    /// Each call allocates new registrar instances, so two calls share no registrar state. The
    /// order of the result is the written order: Installer at index 0, Identity at 1, Admin at 3
    /// and MobileAccess at 9, which keeps Identity ahead of both menu contributors. A new feature
    /// that reads another feature's tables or menu sections must be placed below that feature.
    /// </summary>
    public static IReadOnlyList<IFeatureRegistrar> CreateAll() =>
    [
        new InstallerRegistrar(),
        new IdentityRegistrar(),
        new PluginsRegistrar(),
        new AdminRegistrar(),
        new PanelsRegistrar(),
        new SettingsRegistrar(),
        new MaintenanceRegistrar(),
        new ApiRegistrar(),
        new SurfaceRegistrar(),
        new MobileAccessRegistrar(),
        new AuditRegistrar(),
        new ThemesRegistrar(),
        new LocalizationRegistrar(),
        new GeoRegistrar(),
        new MediaRegistrar(),
        new EditorRegistrar(),
        new TaxonomyRegistrar(),
        new MenusRegistrar(),
        new PagesRegistrar(),
        new PageBuilderRegistrar(),
        new WidgetsRegistrar(),
        new PostsRegistrar(),
        new FormsRegistrar(),
        new WorkflowsRegistrar(),
        new SeoRegistrar(),
        new NotificationsRegistrar(),
        new SmsRegistrar(),
        new SystemUpdateRegistrar(),
        new JobsRegistrar(),
        new BackupsRegistrar(),
        new SiteTransferRegistrar(),
        new DeveloperRegistrar(),
    ];
}
