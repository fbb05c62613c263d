using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Surface;

namespace Zenvavel.Platform.Features.Surface.Controllers;

/// <summary>صفحهٔ تنظیمات سطح سرویس‌دهی سایت (FR-SRF) ذیل تنظیمات.</summary>
[Area("Admin")]
[Route("admin/settings/surface")]
[RequirePermission("admin.surface.manage")]
public sealed class SurfaceSettingsController(
    ISettingsService settings,
    IApiAvailability apiAvailability,
    IActivityLogger activityLogger) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var current = await settings.GetAsync<SurfaceSettings>(cancellationToken);
        await PopulateAsync(cancellationToken);
        return View(current);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(SurfaceSettings input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Rejects mode values posted outside the enum, which model binding would otherwise accept
        // as plain numbers.
        if (!Enum.IsDefined(input.Mode))
        {
            ModelState.AddModelError(nameof(SurfaceSettings.Mode), "سطح سرویس‌دهی انتخاب‌شده معتبر نیست.");
        }

        // A headless site (API only, no SSR host) is unreachable unless the API surface is on —
        // refuse to save a configuration that would leave the site with nothing to serve.
        if (input.Mode == SiteSurfaceMode.HeadlessOnly && !await apiAvailability.IsApiEnabledAsync(cancellationToken))
        {
            ModelState.AddModelError(
                nameof(SurfaceSettings.Mode),
                "پیش از انتخاب «فقط API»، باید سرویس API را در صفحهٔ «API و سرویس‌ها» فعال کنید؛ در غیر این صورت هیچ سطحی برای سرویس‌دهی باقی نمی‌ماند.");
        }

        if (!ModelState.IsValid)
        {
            // The API flag is loaded again on each re-render, because the view reads it from
            // ViewData, not from the model.
            await PopulateAsync(cancellationToken);
            return View(input);
        }

        var result = await settings.SaveAsync(input, cancellationToken);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            await PopulateAsync(cancellationToken);
            return View(input);
        }

        // Logged only after a successful save, so a failed save leaves no "updated" audit entry.
        await activityLogger.LogAsync("surface.settings.updated", "Settings", SurfaceSettings.SettingsKey, $"mode={input.Mode}");

        // Headless-only keeps no UI surface, so show a small confirmation instead of a
        // redirect back into the panel.
        if (input.Mode == SiteSurfaceMode.HeadlessOnly)
        {
            // Returns a view, not a redirect, because in headless mode the settings page may no
            // longer be served.
            return View("Headless", input);
        }

        TempData["Success"] = "سطح سرویس‌دهی ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    private async Task PopulateAsync(CancellationToken cancellationToken) =>
        ViewData["ApiEnabled"] = await apiAvailability.IsApiEnabledAsync(cancellationToken);
}
