/*
 * Registers the SMS feature's services in two tiers. The permission, admin menu, API settings
 * section and workflow activity providers, SendSmsActivity and the IPlatformSms SMS catalog are
 * always registered. The history, campaign, blocklist, template, provider and job services, plus
 * the hosted scheduler, are added only when a non-blank "zenvavel" connection string exists. In
 * that tier, RemoveAll runs before each Add, so the database-backed ISmsService, ISmsDispatcher
 * and ISmsSender replace any earlier registrations instead of sitting beside them.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Infrastructure.Sms;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Sms.Api;
using Zenvavel.Platform.Features.Sms.Services;
using Zenvavel.Platform.Features.Sms.Workflow;

namespace Zenvavel.Platform.Features.Sms;

internal sealed class SmsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // A null builder throws before anything is registered, so no partial registration is left
        // behind.
        ArgumentNullException.ThrowIfNull(zenvavel);

        // در دسترس حتی بدون پایگاه داده.
        zenvavel.Services.AddSingleton<IPermissionProvider, SmsPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, SmsAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IApiSettingsSectionProvider, SmsApiSectionProvider>();
        zenvavel.Services.AddSingleton<IWorkflowActivityProvider, SmsWorkflowActivityProvider>();

        zenvavel.Services.AddScoped<SendSmsActivity>();
        zenvavel.Services.AddSmsCatalog<IPlatformSms>();

        // An empty or whitespace-only connection string counts as absent. The check runs once at
        // registration, so adding a connection string later has no effect until the services are
        // registered again.
        var persistenceConfigured = !string.IsNullOrWhiteSpace(
            zenvavel.Configuration.GetConnectionString("zenvavel"));

        // خدمات زیر به پایگاه داده وابسته‌اند.
        if (persistenceConfigured)
        {
            zenvavel.Services.AddScoped<ISmsDeliveryStatusProvider, SmsDeliveryStatusProvider>();
            zenvavel.Services.AddScoped<SmsProviderConfigService>();
            zenvavel.Services.AddScoped<SmsTemplateMappingService>();
            zenvavel.Services.AddScoped<SmsHistoryQueryService>();
            zenvavel.Services.AddScoped<SmsCampaignService>();
            zenvavel.Services.AddScoped<SmsBlocklistService>();
            zenvavel.Services.AddScoped<SmsHistoryPurgeJob>();
            zenvavel.Services.AddScoped<SmsDeliveryPollJob>();
            zenvavel.Services.AddScoped<SmsJobScheduler>();

            // With several registrations, single resolution returns the last one and IEnumerable
            // resolution returns all of them. Removing first leaves exactly one implementation for
            // either kind of lookup.
            zenvavel.Services.RemoveAll<ISmsService>();
            zenvavel.Services.AddScoped<ISmsService, SmsService>();

            zenvavel.Services.RemoveAll<ISmsDispatcher>();
            zenvavel.Services.AddScoped<ISmsDispatcher, SmsDispatcher>();

            zenvavel.Services.RemoveAll<ISmsSender>();
            zenvavel.Services.AddScoped<ISmsSender, LegacySmsSenderAdapter>();

            zenvavel.Services.AddScoped<IWorkflowDeferredEffectHandler, SendSmsEffectHandler>();
            // The job scheduler runs as a hosted service only in the database tier; without a
            // connection string, no SMS background jobs are started.
            zenvavel.Services.AddHostedService<SmsJobSchedulerHostedService>();
        }
    }
}
