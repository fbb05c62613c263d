/*
 * Registers the forms feature with the dependency injection container. Register always adds the
 * permission, admin menu, workflow activity and portability providers as singletons. It then reads
 * the "zenvavel" connection string, and if that is missing or blank it returns before adding the
 * database-backed form services and hosted services. FormsPermissionProvider and
 * FormsAdminMenuProvider supply fixed data that the platform collects through their interfaces.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Forms;
using Zenvavel.Framework.Core.Portability;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Forms.Services;
using Zenvavel.Platform.Features.Forms.Workflow;

namespace Zenvavel.Platform.Features.Forms;

/// <summary>
/// Declares three permission keys in the "Content" group; the view key is also named by the admin
/// menu entry below.
/// </summary>
internal sealed class FormsPermissionProvider : IPermissionProvider
{
    public IEnumerable<PermissionDefinition> GetPermissions() =>
    [
        new("content.forms.view", "View forms", "Content"),
        new("content.forms.manage", "Create, edit, and delete forms", "Content"),
        new("content.forms.submissions", "Read and export form submissions", "Content"),
    ];
}

internal sealed class FormsAdminMenuProvider : IAdminMenuProvider
{
    /// <summary>
    /// Returns one "tools" parent item ordered at 620, with a single forms child pointing at
    /// /admin/forms.
    /// </summary>
    public IEnumerable<AdminMenuItem> GetMenuItems() =>
    [
        new AdminMenuItem
        {
            Id = "tools",
            DisplayName = "ابزارها",
            Icon = "ri-tools-line",
            Order = 620,
            Children =
            [
                new AdminMenuItem
                {
                    // RequiredPermission repeats the "content.forms.view" string from
                    // FormsPermissionProvider, so renaming one without the other breaks the menu
                    // gate.
                    Id = "forms",
                    DisplayName = "فرم‌ها",
                    Icon = "ri-survey-line",
                    Url = "/admin/forms",
                    Order = 20,
                    RequiredPermission = "content.forms.view",
                },
            ],
        },
    ];
}

internal sealed class FormsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        // These provider registrations come before the connection check, so permissions and menu
        // entries still exist on a site without a database.
        zenvavel.Services.AddSingleton<IPermissionProvider, FormsPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, FormsAdminMenuProvider>();
        zenvavel.Services.AddSingleton<IWorkflowActivityProvider, FormsWorkflowActivityProvider>();

        // The activity provider and the portability provider are registered even when no
        // database connection string is configured.
        zenvavel.Services.AddSingleton<IPortableResourceProvider, FormPortableResourceProvider>();

        // A null, empty or whitespace-only value counts as no database. For example, "" gives
        // hasSqlServer false and Register returns early.
        var hasSqlServer = !string.IsNullOrWhiteSpace(zenvavel.Configuration.GetConnectionString("zenvavel"));
        if (!hasSqlServer)
        {
            return;
        }

        // The validator and binder are single shared instances, while the services that follow are
        // scoped and created once per scope.
        zenvavel.Services.AddSingleton<FormSchemaValidator>();
        zenvavel.Services.AddSingleton<FormValueBinder>();
        zenvavel.Services.AddScoped<FormAdminService>();
        zenvavel.Services.AddScoped<FormSubmissionService>();
        zenvavel.Services.AddScoped<FormSubmissionQueryService>();
        zenvavel.Services.AddScoped<FormUploadService>();
        zenvavel.Services.AddScoped<FormRegionService>();
        zenvavel.Services.AddScoped<FormLookupValidator>();
        zenvavel.Services.AddScoped<FormActivity>();
        zenvavel.Services.AddScoped<IWidgetFormProvider, WidgetFormProvider>();
        zenvavel.Services.AddScoped<IFormProvisioner, FormProvisioner>();
        zenvavel.Services.AddScoped<IPortableResourceHandler, FormPortableHandler>();
        // Both hosted services start only when the connection string is present, because they
        // follow the early return.
        zenvavel.Services.AddHostedService<ProvisionedFormSeeder>();
        zenvavel.Services.AddHostedService<FormRetentionHostedService>();
    }
}
