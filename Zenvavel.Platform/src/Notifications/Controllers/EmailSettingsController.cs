/*
 * Admin page for editing the email settings, guarded by admin.notifications.manage on the class.
 * GET loads the current values from the settings service. POST validates, saves and writes an
 * activity-log entry, then redirects back to GET.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Notifications.Controllers;

[Area("Admin")]
[Route("admin/settings/email")]
[RequirePermission("admin.notifications.manage")]
[Guide("admin.settings.email")]
public sealed class EmailSettingsController : Controller
{
    private readonly ISettingsService _settings;
    private readonly IActivityLogger _activityLogger;

    public EmailSettingsController(
        ISettingsService settings,
        IActivityLogger activityLogger)
    {
        _settings = settings;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        EmailSettings current = await _settings.GetAsync<EmailSettings>();
        return View(current);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(EmailSettings input)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (!ModelState.IsValid)
        {
            // Invalid input is shown again exactly as posted, with nothing saved or logged.
            return View(input);
        }

        Zenvavel.Framework.Core.Common.Result result = await _settings.SaveAsync(input);
        if (result.IsFailure)
        {
            // The empty key attaches the save error to the whole form. The form is redisplayed and
            // the method returns before logging, so the activity log records only saves that
            // succeeded.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        await _activityLogger.LogAsync(
            "settings.updated",
            targetType: "Settings",
            targetId: EmailSettings.SettingsKey);

        TempData["Success"] = "تنظیمات ایمیل ذخیره شد.";
        // Redirecting after a successful save means a browser refresh does not resubmit the form.
        // TempData carries the success message across that redirect.
        return RedirectToAction(nameof(Index));
    }
}
