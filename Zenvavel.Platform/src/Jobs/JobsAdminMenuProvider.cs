/*
 * Contributes one admin menu entry: a top-level configuration group with order 750, holding a
 * single background-jobs link to /admin/jobs with order 60.
 */
using Zenvavel.Framework.Core.Admin;

namespace Zenvavel.Platform.Features.Jobs;

internal sealed class JobsAdminMenuProvider : IAdminMenuProvider
{
    public IEnumerable<AdminMenuItem> GetMenuItems()
    {
        return new[]
        {
            new AdminMenuItem
            {
                Id = "system-config",
                DisplayName = "پیکربندی",
                Icon = "bi-sliders",
                Order = 750,
                Children =
                [
                    new AdminMenuItem
                    {
                        // The link requires admin.jobs.view, the same permission JobsController
                        // demands at class level for every action.
                        Id = "jobs",
                        DisplayName = "کارهای پس‌زمینه",
                        Icon = "bi-cpu",
                        Url = "/admin/jobs",
                        Order = 60,
                        RequiredPermission = "admin.jobs.view"
                    }
                ]
            }
        };
    }
}
