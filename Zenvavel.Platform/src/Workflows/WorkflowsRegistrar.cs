using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Framework.Web.Workflows;
using Zenvavel.Platform.Features.Workflows.Activities;
using Zenvavel.Platform.Features.Workflows.Services;

namespace Zenvavel.Platform.Features.Workflows;

/// <summary>
/// Composes the workflow feature into a host. The stores, services and jobs are only registered
/// when the feature is enabled and a <c>zenvavel</c> connection string is configured.
/// </summary>
internal sealed class WorkflowsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // Declared permissions, the settings menu and the activity palette are registered
        // unconditionally, so the feature can still be turned on.
        zenvavel.Services.AddSingleton<IPermissionProvider, WorkflowPermissionProvider>();
        // A second IAdminMenuProvider is added further down only when enabled; both registrations
        // coexist because providers are resolved as a collection.
        zenvavel.Services.AddSingleton<IAdminMenuProvider, WorkflowSettingsMenuProvider>();
        zenvavel.Services.AddSingleton<IWorkflowActivityProvider, CoreWorkflowActivityProvider>();

        // A missing or non-boolean Enabled key reads as false, so the feature stays off unless
        // configured explicitly.
        bool enabled = zenvavel.Configuration.GetSection("Zenvavel:Workflows").GetValue<bool>(nameof(WorkflowOptions.Enabled));

        // Both conditions are required; with Enabled true but no zenvavel connection string,
        // nothing below is registered, while the filter still sees Enabled as true.
        if (!enabled || string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel")))
            return;

        zenvavel.Services.AddSingleton<IAdminMenuProvider, WorkflowAdminMenuProvider>();

        // Replace whatever stores were registered before with the database-backed ones.
        zenvavel.Services.RemoveAll<IWorkflowDefinitionStore>();
        // RemoveAll before each Add makes these the single implementation, so a resolved
        // IWorkflowDefinitionStore never returns an earlier registration.
        zenvavel.Services.AddScoped<IWorkflowDefinitionStore, WorkflowDefinitionStore>();
        zenvavel.Services.RemoveAll<IWorkflowInstanceStore>();
        zenvavel.Services.AddScoped<IWorkflowInstanceStore, WorkflowInstanceStore>();
        zenvavel.Services.AddScoped<WorkflowAdminService>();
        zenvavel.Services.AddScoped<WorkflowQueryService>();
        zenvavel.Services.AddScoped<WorkflowRunQueryService>();

        // Singleton, unlike the scoped host below, so it must not capture scoped services such as
        // the stores.
        zenvavel.Services.AddSingleton<WorkflowRunSession>();

        zenvavel.Services.AddScoped<WorkflowRunHost>();

        zenvavel.Services.AddSingleton<IWorkflowStateProtector, WorkflowStateProtector>();

        zenvavel.Services.AddSingleton<WorkflowEffectPayloadProtector>();

        zenvavel.Services.AddScoped<WorkflowRetentionJob>();
        zenvavel.Services.AddScoped<WorkflowEffectOutboxJob>();
        // The jobs are scoped classes, and the singleton provider that schedules them must resolve
        // them per run rather than hold them.
        zenvavel.Services.AddSingleton<IRecurringJobProvider, WorkflowRecurringJobProvider>();

        zenvavel.Services.AddScoped<IJobScheduleAccessor, JobScheduleAccessor>();
        zenvavel.Services.AddScoped<WorkflowTimerJob>();
    }
}
