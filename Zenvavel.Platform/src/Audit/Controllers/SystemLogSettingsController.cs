/*
 * Shows and saves the system log settings: capture on or off, minimum level, retention days,
 * auto-purge and quiet categories. GET maps the stored settings into an input model. POST
 * validates the input, copies it onto the freshly loaded stored settings and saves them. Only on
 * success does it push them into the live SystemLogPolicy and write an activity entry. Every view
 * goes through Build, which also shows the environment default level and the level currently in
 * effect.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Web.Logging;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Audit.Models;

namespace Zenvavel.Platform.Features.Audit.Controllers;

/// <summary>
/// پیکربندی نگه‌داری و سطح ثبت گزارش‌های لاگ؛ در بخش تنظیمات مدیریت قرار می‌گیرد
/// تا کنترل نوشتن و اندازهٔ جدول لاگ در یک مکان واحد باشد.
/// </summary>
[Area("Admin")]
[Route("admin/settings/logs")]
[RequirePermission("admin.logs.manage")]
public sealed class SystemLogSettingsController : Controller
{
    private readonly ISettingsService _settings;
    private readonly SystemLogPolicy _policy;
    private readonly IActivityLogger _activityLogger;

    public SystemLogSettingsController(ISettingsService settings, SystemLogPolicy policy, IActivityLogger activityLogger)
    {
        _settings = settings;
        _policy = policy;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync<SystemLogSettings>(cancellationToken);

        return View(Build(SystemLogSettingsInput.From(settings)));
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(SystemLogSettingsInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (!ModelState.IsValid)
        {
            // ورودی غیرمعتبر عیناً برگردانده می‌شود تا کاربر بتواند آن را اصلاح کند.
            return View(Build(input));
        }

        // Edits are applied to the freshly loaded stored object rather than a new instance, so
        // only the five assigned properties change.
        var stored = await _settings.GetAsync<SystemLogSettings>(cancellationToken);
        stored.Enabled = input.Enabled;
        stored.MinimumLevel = input.MinimumLevel;
        stored.RetentionDays = input.RetentionDays;
        stored.AutoPurgeEnabled = input.AutoPurgeEnabled;
        // Quiet categories arrive as text and are turned into the stored form by ParseCategories.
        stored.QuietCategories = SystemLogSettingsInput.ParseCategories(input.QuietCategories);

        var result = await _settings.SaveAsync(stored, cancellationToken);

        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);

            return View(Build(input));
        }

        // Applied only after a successful save, so a failed save leaves the running policy
        // unchanged.
        _policy.Apply(stored);

        await _activityLogger.LogAsync("settings.updated", "Settings", SystemLogSettings.SettingsKey, cancellationToken: CancellationToken.None).ConfigureAwait(false);

        TempData["Success"] = "تنظیمات لاگ سیستم ذخیره شد.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// EffectiveLevel comes from the policy's current snapshot, so it reflects the last applied
    /// settings rather than the submitted input.
    /// </summary>
    private SystemLogSettingsModel Build(SystemLogSettingsInput input) => new()
    {
        Input = input,
        EnvironmentDefaultLevel = _policy.EnvironmentDefaultLevel,
        EffectiveLevel = _policy.Current.MinimumLevel
    };
}
