/*
 * Admin page that turns the workflow engine on or off by writing a configuration key and then
 * restarting the site so the change takes effect. The POST saves the value and logs the activity
 * first, so the setting persists even if a restart is unavailable or fails. The message then tells
 * the operator whether a manual restart is needed. The GET builds a status model from the running
 * and stored values, the restart capability and the count of workflow definitions.
 */
using System.Data.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Configuration;
using Zenvavel.Framework.Core.Runtime;
using Zenvavel.Framework.Core.Workflows;
using Zenvavel.Framework.Web.Runtime;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Workflows.Domain;
using Zenvavel.Platform.Features.Workflows.Models;

namespace Zenvavel.Platform.Features.Workflows.Controllers;

[Area("Admin")]
[Route("admin/settings/workflows")]
[RequirePermission("admin.workflows.manage")]
public sealed class WorkflowSettingsController(
    IOptions<WorkflowOptions> options,
    IConfiguration configuration,
    IWritableConfigStore configStore,
    ISiteRestartService restart,
    UpdaterLauncher updater,
    IActivityLogger activityLogger) : Controller
{
    private const string ConfigKey = "Zenvavel:Workflows:Enabled";

    /// <summary>
    /// True when the site returns on its own after a restart: either it is hosted under IIS, or
    /// relaunching is not owned by something outside the process.
    /// </summary>
    private bool ComesBackByItself => updater.IsHostedByIis || !updater.IsRelaunchExternallyOwned;

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
        => View(await BuildAsync(cancellationToken));

    [HttpPost("")]
    public async Task<IActionResult> Index(bool enabled, CancellationToken cancellationToken)
    {
        await configStore.SetAsync(new Dictionary<string, string> { [ConfigKey] = enabled ? "true" : "false" }, cancellationToken);
        await activityLogger.LogAsync(enabled ? "workflows.engine_enabled" : "workflows.engine_disabled", "Settings", ConfigKey);

        if (!restart.CanRestart)
        {
            TempData["Success"] = enabled
                ? "فعال‌سازی ذخیره شد. برای اعمال، سرویس سایت را دستی راه‌اندازی مجدد کنید."
                : "غیرفعال‌سازی ذخیره شد. برای اعمال، سرویس سایت را دستی راه‌اندازی مجدد کنید.";
            return RedirectToAction(nameof(Index));
        }

        var result = restart.Restart($"workflow engine {(enabled ? "enabled" : "disabled")} by '{User.Identity?.Name}'");
        TempData[result.IsFailure ? "Error" : "Success"] = result.IsFailure
            ? $"تنظیم ذخیره شد، اما راه‌اندازی مجدد خودکار انجام نشد ({result.Error!.Message}). پس از راه‌اندازی مجدد سرویس، تغییر اعمال می‌شود."
            : ComesBackByItself
                ? "تنظیم ذخیره شد؛ سایت در حال راه‌اندازی مجدد است تا تغییر اعمال شود."
                : "تنظیم ذخیره شد؛ سرویس سایت متوقف می‌شود. آن را دوباره اجرا کنید تا تغییر اعمال شود.";
        return RedirectToAction(nameof(Index));
    }

    private async Task<WorkflowEngineSwitchModel> BuildAsync(CancellationToken cancellationToken)
    {
        int? definitionCount = null;
        // The context is resolved optionally. If it is missing, or the count query throws a
        // database error, the count stays null.
        if (HttpContext.RequestServices.GetService(typeof(PlatformDbContext)) is PlatformDbContext db)
            // The table is owned by this module and may not exist on a database Platform has not
            // migrated for workflows yet.
            try { definitionCount = await db.Set<WorkflowDefinition>().AsNoTracking().CountAsync(cancellationToken); }
            catch (DbException) { definitionCount = null; }

        // An IOptions value is computed once, so the first flag reflects the engine state at
        // startup. The configuration read returns the saved value, so the two can differ until the
        // site restarts.
        return new WorkflowEngineSwitchModel(options.Value.Enabled, configuration.GetValue<bool>(ConfigKey), restart.CanRestart, ComesBackByItself, definitionCount);
    }
}
