/*
 * Contributes two admin menu trees. The registrar adds the designer tree only when workflows are
 * enabled and a connection string exists, but always adds the settings entry. Each provider yields
 * one top-level item whose nested children carry ids, URLs, sort orders and required permissions.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Workflows;

/// <summary>Where the designer and the run history live in the admin menu.</summary>
internal sealed class WorkflowAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        yield return new AdminMenuItem
        {
            Id = "tools",
            DisplayName = "ابزارها",
            Icon = "ri-tools-line",
            Order = 620,
            Children =
            [
                new AdminMenuItem
                {
                    // This parent item and its first child share the "/admin/workflows" URL. Both
                    // children gate on the view permission, as does the parent, so a user who can
                    // see the group sees both entries.
                    Id = "workflows",
                    DisplayName = "ورک\u200Cفلوها",
                    Icon = "ri-flow-chart",
                    Url = "/admin/workflows",
                    Order = 30,
                    RequiredPermission = "admin.workflows.view",
                    Children =
                    [
                        new AdminMenuItem
                        {
                            // Order 10 and 20 place the designer list before the run history
                            // within this group.
                            Id = "workflows.list",
                            DisplayName = "طراحی فرایندها",
                            Url = "/admin/workflows",
                            Order = 10,
                            RequiredPermission = "admin.workflows.view"
                        },
                        new AdminMenuItem
                        {
                            Id = "workflows.runs",
                            DisplayName = "اجراها",
                            Url = "/admin/workflows/runs",
                            Order = 20,
                            RequiredPermission = "admin.workflows.view"
                        }
                    ]
                }
            ]
        };
    }
}

/// <summary>
/// Instance-wide workflow settings under <c>/admin/settings</c>. A separate provider from
/// <see cref="WorkflowAdminMenuProvider"/> because it is registered whether or not the feature
/// is enabled.
/// </summary>
internal sealed class WorkflowSettingsMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        yield return new AdminMenuItem
        {
            Id = "settings",
            DisplayName = "تنظیمات",
            Icon = "bi-gear",
            Order = 800,
            Children =
            [
                new AdminMenuItem
                {
                    // This entry requires the manage permission. A user holding only view
                    // therefore sees the workflows group but not this settings entry.
                    Id = "settings.workflows",
                    DisplayName = "فرایندها (ورک\u200Cفلو)",
                    Icon = "ri-flow-chart",
                    Url = "/admin/settings/workflows",
                    Order = 22,
                    RequiredPermission = "admin.workflows.manage"
                }
            ]
        };
    }
}
