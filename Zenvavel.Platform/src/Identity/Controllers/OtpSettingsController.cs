/*
 * Serves the admin page for one-time-code login settings. GET loads the saved OtpSettings, and
 * POST validates the posted object, saves it and logs the update. Every path that renders the view
 * first places the "auth.otp" SMS template lookup into ViewData.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Identity.Controllers;

[Area("Admin")]
[Route("admin/settings/otp")]
[RequirePermission("identity.authentication.manage")]
public sealed class OtpSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly ISmsTemplateRegistry templates;
    private readonly IActivityLogger activityLogger;

    public OtpSettingsController(ISettingsService settings, ISmsTemplateRegistry templates, IActivityLogger activityLogger)
    {
        this.settings = settings;
        this.templates = templates;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        await SetReadinessAsync();
        var model = await settings.GetAsync<OtpSettings>().ConfigureAwait(false);
        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(OtpSettings input)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!ModelState.IsValid)
        {
            await SetReadinessAsync();
            return View(input);
        }

        // The bound input is saved as a whole object and is not merged with the stored settings.
        // Any property not posted is therefore saved with the model binder's default value.
        var result = await settings.SaveAsync(input).ConfigureAwait(false);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            await SetReadinessAsync();
            return View(input);
        }

        await activityLogger.LogAsync("settings.updated", "Settings", OtpSettings.SettingsKey).ConfigureAwait(false);
        TempData["Success"] = "تنظیمات ورود با پیامک ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    private Task SetReadinessAsync()
    {
        // The lookup is synchronous and is wrapped in a completed Task. A null result means no
        // template with that key is registered.
        ViewData["OtpTemplate"] = templates.Find("auth.otp");
        return Task.CompletedTask;
    }
}
