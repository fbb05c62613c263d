/*
 * Lets users with the authentication-management permission view and change the two-factor policy
 * and issuer name, alongside counts of active and enrolled users. The GET builds its model from
 * stored settings and fresh coverage counts. The POST validates the policy, saves a new settings
 * object, writes an audit entry and redirects back with a success message. When validation or
 * saving fails, the form is re-rendered with the posted values and recomputed counts.
 */
using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Ui;
using Zenvavel.Platform.Features.Identity.Models;
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Controllers;

[Area("Admin")]
[Route("admin/settings/two-factor")]
[RequirePermission("identity.authentication.manage")]
[ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
public sealed class TwoFactorSettingsController : Controller
{
    private readonly ISettingsService _settings;
    private readonly IUserTwoFactorManager _twoFactor;
    private readonly IActivityLogger _activityLogger;

    public TwoFactorSettingsController(
        ISettingsService settings,
        IUserTwoFactorManager twoFactor,
        IActivityLogger activityLogger)
    {
        _settings = settings;
        _twoFactor = twoFactor;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        SetBreadcrumb();
        return View(await BuildModelAsync().ConfigureAwait(false));
    }

    [HttpPost("")]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Index(TwoFactorSettingsModel input)
    {
        ArgumentNullException.ThrowIfNull(input);
        SetBreadcrumb();

        // Model binding accepts numeric values that are not named members of the enum, so they are
        // rejected here explicitly.
        if (!Enum.IsDefined(input.Policy))
            ModelState.AddModelError(nameof(input.Policy), "سیاست انتخاب‌شده معتبر نیست.");

        if (!ModelState.IsValid)
            return View(await BuildModelAsync(input).ConfigureAwait(false));

        var policy = new TwoFactorSettings
        {
            Policy = input.Policy,
            IssuerName = string.IsNullOrWhiteSpace(input.IssuerName) ? null : input.IssuerName.Trim(),
        };
        var result = await _settings.SaveAsync(policy, HttpContext.RequestAborted).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // The save failure's message is shown as a form-level error, and nothing is audited.
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(await BuildModelAsync(input).ConfigureAwait(false));
        }

        // The audit entry records only the policy, not the issuer name.
        await _activityLogger.LogAsync(
            "settings.updated",
            "Settings",
            TwoFactorSettings.SettingsKey,
            $"policy={policy.Policy}").ConfigureAwait(false);
        TempData["Success"] = "سیاست ورود دومرحله‌ای ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    private async Task<TwoFactorSettingsModel> BuildModelAsync(TwoFactorSettingsModel? posted = null)
    {
        var stored = await _settings.GetAsync<TwoFactorSettings>(HttpContext.RequestAborted)
            .ConfigureAwait(false);
        var coverage = await _twoFactor.GetCoverageAsync(HttpContext.RequestAborted).ConfigureAwait(false);
        return new TwoFactorSettingsModel
        {
            Policy = posted?.Policy ?? stored.Policy,
            IssuerName = posted is null ? stored.IssuerName : posted.IssuerName,
            ActiveUsers = coverage.ActiveUsers,
            EnrolledUsers = coverage.EnrolledUsers,
        };
    }

    private void SetBreadcrumb()
    {
        // The last breadcrumb has no link because it is the current page.
        ViewData["Zenvavel.Breadcrumb"] = new[]
        {
            new BreadcrumbItem("داشبورد", "/admin"),
            new BreadcrumbItem("تنظیمات", "/admin/settings/site"),
            new BreadcrumbItem("ورود دومرحله‌ای"),
        };
    }
}
