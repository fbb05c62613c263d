namespace Zenvavel.Platform.Features.Notifications;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Notifications.Services;
using Zenvavel.Platform.Features.Notifications.Workflow;

/// <summary>
/// Registers the notifications module.
/// Email is kept independent of provider APIs: swapping the provider means replacing this
/// module's implementation, nothing else.
/// </summary>
internal sealed class NotificationsRegistrar : IFeatureRegistrar
{
    /// <summary>
    /// Services that need no database register before the connection check; everything after it is
    /// skipped when no connection string exists.
    /// </summary>
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Nothing here depends on the database, so these apply even on an unconfigured host.
        zenvavel.Services.AddSingleton<IPermissionProvider, NotificationsPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, NotificationsAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, Notifications.Api.NotificationsApiSectionProvider>();

        // A workflow that points at the email step still has to validate while the host cannot run one.
        zenvavel.Services.AddSingleton<IWorkflowActivityProvider, NotificationsWorkflowActivityProvider>();
        // Scoped so each run resolves its own notification service.
        zenvavel.Services.AddScoped<SendEmailActivity>();

        if (string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
        {
            return;
        }

        // RemoveAll first so these SMTP-backed services replace any earlier registration instead
        // of adding a second one that resolution might pick.
        zenvavel.Services.RemoveAll<IEmailSender>();
        zenvavel.Services.AddScoped<IEmailSender, SmtpEmailSender>();

        zenvavel.Services.RemoveAll<INotificationService>();
        zenvavel.Services.AddScoped<INotificationService, NotificationService>();

        // The template directory, effect handler and status provider exist only on a host with a
        // database; without one, deferred email effects have no handler here.
        zenvavel.Services.AddScoped<INotificationTemplateDirectory, NotificationTemplateDirectory>();

        // Sending is a live call; a workflow pays it when it runs, not while drawing.
        zenvavel.Services.AddScoped<IWorkflowDeferredEffectHandler, SendEmailEffectHandler>();

        zenvavel.Services.AddScoped<IEmailDeliveryStatusProvider, EmailDeliveryStatusProvider>();
    }
}
