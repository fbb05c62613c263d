/*
 * Serves the admin background-jobs page and its three POST actions. Index gathers options, storage
 * durability, the caller's manage permission and monitor snapshots into a JobsViewModel. Each POST
 * action calls IJobService and writes an activity log entry only on success. It then puts a
 * message in TempData and redirects to Index, so the outcome shows after the redirect. Viewing
 * needs admin.jobs.view on the class, and each POST also needs admin.jobs.manage.
 */
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Jobs.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Zenvavel.Platform.Features.Jobs.Controllers;

[Area("Admin")]
[Route("admin/jobs")]
[RequirePermission("admin.jobs.view")]
public sealed class JobsController : Controller
{
    private readonly IJobMonitor _monitor;
    private readonly IJobService _jobs;
    private readonly IPermissionChecker _permissions;
    private readonly IActivityLogger _activityLogger;
    private readonly IOptions<JobsOptions> _options;

    public JobsController(
        IJobMonitor monitor,
        IJobService jobs,
        IPermissionChecker permissions,
        IActivityLogger activityLogger,
        IOptions<JobsOptions> options)
    {
        _monitor = monitor;
        _jobs = jobs;
        _permissions = permissions;
        _activityLogger = activityLogger;
        _options = options;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var options = _options.Value;
        // DashboardEnabled is true only when the option is on and storage is durable, so
        // Dashboard=true with IsDurable=false gives false. Queues falls back to JobQueues.All when
        // the configured list is null or empty. GetFailedJobs is asked for 10 entries.
        var model = new JobsViewModel
        {
            IsDurable = _jobs.IsDurable,
            ProcessesJobs = options.ProcessJobs,
            DashboardEnabled = options.Dashboard && _jobs.IsDurable,
            DashboardPath = options.DashboardPath,
            CanManage = await _permissions.IsGrantedAsync("admin.jobs.manage", cancellationToken).ConfigureAwait(false),
            Statistics = _monitor.GetStatistics(),
            RecurringJobs = _monitor.GetRecurringJobs(),
            Servers = _monitor.GetServers(),
            FailedJobs = _monitor.GetFailedJobs(10),
            Queues = options.Queues is { Length: > 0 } ? options.Queues.ToArray() : JobQueues.All.ToArray(),
            RetryAttempts = options.RetryAttempts
        };

        return View(model);
    }

    [HttpPost("recurring/trigger")]
    [RequirePermission("admin.jobs.manage")]
    public async Task<IActionResult> TriggerRecurring(string id, CancellationToken cancellationToken)
    {
        // A blank or whitespace id never reaches the service; the user gets an error message and
        // goes back to Index.
        if (string.IsNullOrWhiteSpace(id))
        {
            TempData["Error"] = "شناسهٔ زمان‌بندی مشخص نیست.";
            return RedirectToAction(nameof(Index));
        }

        try
        {
            // A null or empty returned id means nothing was enqueued. The error text then differs
            // by IsDurable: either the schedule could not be found or loaded, or durable job
            // storage is not configured.
            var jobId = _jobs.TriggerRecurring(id);
            if (!string.IsNullOrEmpty(jobId))
            {
                await _activityLogger.LogAsync("jobs.recurring.trigger", "RecurringJob", id, null, cancellationToken)
                    .ConfigureAwait(false);
                TempData["Success"] = $"کار زمان‌بندی‌شده به صف اجرا اضافه شد (شناسهٔ اجرا: {jobId}).";
            }
            else
            {
                TempData["Error"] = _jobs.IsDurable
                    ? "اجرای کار به صف اضافه نشد: این زمان‌بندی در پایگاه دادهٔ کارها نیست یا تعریف ذخیره‌شدهٔ آن قابل بارگذاری نیست."
                    : "اجرای دستی کار ممکن نیست: ذخیره‌سازی پایدار کارها پیکربندی نشده است.";
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any failure except cancellation becomes an error message carrying the exception
            // text, while cancellation propagates.
            TempData["Error"] = $"اجرای کار ممکن نشد: {exception.Message}";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost("failed/requeue")]
    [RequirePermission("admin.jobs.manage")]
    public async Task<IActionResult> Requeue(string jobId, CancellationToken cancellationToken)
    {
        // jobId is passed to the service as given. A false result, whether the job is missing or
        // cannot be requeued, yields an error message and no log entry.
        if (_jobs.Requeue(jobId))
        {
            await _activityLogger.LogAsync("jobs.requeue", "Job", jobId, null, cancellationToken).ConfigureAwait(false);
            TempData["Success"] = "کار دوباره به صف اجرا اضافه شد.";
        }
        else
        {
            TempData["Error"] = "کار موردنظر پیدا نشد یا قابل اجرای مجدد نبود.";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost("failed/delete")]
    [RequirePermission("admin.jobs.manage")]
    public async Task<IActionResult> DeleteJob(string jobId, CancellationToken cancellationToken)
    {
        // Follows the same pattern as Requeue: the activity log is written only when Delete
        // returns true.
        if (_jobs.Delete(jobId))
        {
            await _activityLogger.LogAsync("jobs.delete", "Job", jobId, null, cancellationToken).ConfigureAwait(false);
            TempData["Success"] = "کار حذف شد.";
        }
        else
        {
            TempData["Error"] = "کار موردنظر پیدا نشد.";
        }

        return RedirectToAction(nameof(Index));
    }
}
