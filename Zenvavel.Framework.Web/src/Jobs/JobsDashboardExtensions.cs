using Hangfire;
using Hangfire.Dashboard;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Jobs;

/// <summary>Serves the job store's dashboard at <see cref="JobsOptions.DashboardPath"/> to job managers.</summary>
public static class JobsDashboardExtensions
{
    public const string ManagePermission = "admin.jobs.manage";

    /// <summary>"admin/jobs/dashboard/" and "/admin/jobs/dashboard" both give "/admin/jobs/dashboard"; blank gives the default.</summary>
    public static string NormalizePath(string? path)
    {
        var trimmed = path?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(trimmed))
        {
            return new JobsOptions().DashboardPath;
        }

        return trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }

    /// <summary>
    /// Mounts the dashboard when it is switched on and durable jobs run (a job store is registered);
    /// otherwise does nothing.
    /// </summary>
    public static WebApplication UseZenvavelJobsDashboard(this WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);

        var options = app.Services.GetRequiredService<IOptions<JobsOptions>>().Value;
        if (!options.Dashboard || app.Services.GetService<JobStorage>() is null)
        {
            return app;
        }

        app.UseHangfireDashboard(NormalizePath(options.DashboardPath), new DashboardOptions
        {
            Authorization = [],
            AsyncAuthorization = [new PermissionDashboardFilter()],
            AppPath = "/admin/jobs",
            DisplayStorageConnectionString = false,
        });

        return app;
    }

    private sealed class PermissionDashboardFilter : IDashboardAsyncAuthorizationFilter
    {
        public async Task<bool> AuthorizeAsync(DashboardContext context)
        {
            var http = context.GetHttpContext();
            if (http.User.Identity?.IsAuthenticated != true)
            {
                return false;
            }

            var permissions = http.RequestServices.GetService<IPermissionChecker>();
            return permissions is not null
                && await permissions.IsGrantedAsync(ManagePermission, http.RequestAborted).ConfigureAwait(false);
        }
    }
}
