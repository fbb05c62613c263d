/*
 * Serves the admin page for SMS settings. GET loads the stored SmsSettings into the view. POST
 * validates and saves them, hands them to the job scheduler and logs the change. The purge action
 * reads the saved settings, turns each retention period into a cutoff before the clock's current
 * UTC time and deletes older SMS history, plus job records when enabled, then logs the counts.
 * Both POST actions redirect back to Index and pass a success message through TempData.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Sms.Services;

using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Sms.Controllers;

[Area("Admin")]
[Route("admin/sms/settings")]
[RequirePermission("sms.settings.manage")]
public sealed class SmsSettingsController(
    ISettingsService settings,
    SmsJobScheduler scheduler,
    SmsHistoryPurgeJob purge,
    IClock clock,
    IActivityLogger activityLogger) : Controller
{
    private readonly ISettingsService _settings = settings;
    private readonly SmsJobScheduler _scheduler = scheduler;
    private readonly SmsHistoryPurgeJob _purge = purge;
    private readonly IClock _clock = clock;
    private readonly IActivityLogger _activityLogger = activityLogger;

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        var options = await _settings.GetAsync<SmsSettings>().ConfigureAwait(false);
        return View(options);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(SmsSettings input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Invalid input is shown again as posted, so nothing is saved, scheduled or logged.
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var saved = await _settings.SaveAsync(input).ConfigureAwait(false);
        // A failed save skips scheduling and logging, and its error appears as a form-level
        // message.
        if (saved.IsFailure)
        {
            ModelState.AddModelError(string.Empty, saved.Error.Message);
            return View(input);
        }

        // Scheduling runs only after a successful save, so the scheduler never receives settings
        // that failed to store.
        _scheduler.Apply(input);
        await _activityLogger.LogAsync("settings.updated", "Settings", SmsSettings.SettingsKey).ConfigureAwait(false);
        TempData["Success"] = "تنظیمات پیامک ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("purge")]
    public async Task<IActionResult> PurgeNow(CancellationToken cancellationToken)
    {
        // This uses the stored settings rather than any posted values, so unsaved form edits don't
        // change what is purged.
        var options = await _settings.GetAsync<SmsSettings>().ConfigureAwait(false);
        var now = _clock.UtcNow;
        // Both cutoffs count back from one captured now, so with RetentionDays 30 the first cutoff
        // is exactly 30 days before it.
        var removed = await _purge.PurgeAsync(
                now.AddDays(-options.RetentionDays),
                now.AddDays(-options.RetentionDaysFor(false)),
                cancellationToken)
            .ConfigureAwait(false);

        // Job records are purged only when PurgeJobRecords is set; otherwise runs stays 0.
        var runs = options.PurgeJobRecords
            ? await _purge.PurgeJobRecordsAsync(now.AddDays(-options.JobRecordRetentionDays), cancellationToken).ConfigureAwait(false)
            : 0;

        await _activityLogger.LogAsync(
            "sms.history_purged",
            "Settings",
            SmsSettings.SettingsKey,
            $"{removed} message(s), {runs} job record(s)",
            cancellationToken).ConfigureAwait(false);

        // When anything was removed, the message shows both counts converted with ToPersianDigits;
        // otherwise a fixed message is shown.
        TempData["Success"] = removed + runs > 0
            ? removed.ToString().ToPersianDigits() + " پیامک و " + runs.ToString().ToPersianDigits() + " رکورد جاب قدیمی حذف شد."
            : "چیزی برای حذف وجود نداشت.";

        return RedirectToAction(nameof(Index));
    }
}
