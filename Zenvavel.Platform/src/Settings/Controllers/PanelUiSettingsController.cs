using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Settings.Models;

namespace Zenvavel.Platform.Features.Settings.Controllers;

[Area("Admin")]
[Route("admin/settings/panel-ui")]
[RequirePermission("admin.settings.manage")]
[Guide("admin.settings.panel-ui")]
public sealed class PanelUiSettingsController : Controller
{
    private readonly ISettingsService settings;
    private readonly IActivityLogger activityLogger;

    public PanelUiSettingsController(ISettingsService settings, IActivityLogger activityLogger)
    {
        this.settings = settings;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var value = await settings.GetAsync<PanelUiSettings>(cancellationToken).ConfigureAwait(false);
        var site = await settings.GetAsync<SiteSettings>(cancellationToken).ConfigureAwait(false);
        return View(new PanelUiSettingsViewModel
        {
            Settings = value,
            AuthCoverImageUrl = value.Auth.CoverImageUrl
                ?? site.AdminAuthCoverImageUrl
                ?? "platform:images/auth/zenvavel-auth-cover.webp",
            CopyrightText = string.IsNullOrWhiteSpace(value.Shell.CopyrightText)
                ? LegacyCopyright(site.CopyrightText)
                : value.Shell.CopyrightText,
        });
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(PanelUiSettingsViewModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Copied into Settings before validation, so the edited values are the ones checked and
        // saved. A fallback shown on GET becomes the stored panel value if it is posted back
        // unchanged.
        input.Settings.Auth.CoverImageUrl = input.AuthCoverImageUrl;
        input.Settings.Shell.CopyrightText = input.CopyrightText;
        ValidateAssetPaths(input);
        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var result = await settings.SaveAsync(input.Settings, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        // CancellationToken.None keeps a cancelled request from cancelling the audit entry after
        // the save has succeeded.
        await activityLogger.LogAsync(
            "settings.panel_ui_updated",
            "Settings",
            PanelUiSettings.SettingsKey,
            cancellationToken: CancellationToken.None).ConfigureAwait(false);
        TempData["Success"] = "تنظیمات ظاهر پنل و صفحات ورود ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Blank paths are allowed. Any other value must resolve through ModuleAssets.TryResolve, or it
    /// gets an error under its form field's key; the cover image uses the plain view-model name
    /// because it is bound outside Settings.
    /// </summary>
    private void ValidateAssetPaths(PanelUiSettingsViewModel input)
    {
        var shell = input.Settings.Shell;
        var auth = input.Settings.Auth;
        foreach (var (property, value) in new[]
        {
            ("Settings.Shell.LogoUrl", shell.LogoUrl),
            ("Settings.Shell.LogoLightUrl", shell.LogoLightUrl),
            ("Settings.Shell.MarkUrl", shell.MarkUrl),
            ("Settings.Shell.MarkLightUrl", shell.MarkLightUrl),
            ("Settings.Auth.MainLogoUrl", auth.MainLogoUrl),
            (nameof(input.AuthCoverImageUrl), input.AuthCoverImageUrl),
            ("Settings.Auth.CoverLogoUrl", auth.CoverLogoUrl),
            ("Settings.AdminDashboard.LogoUrl", input.Settings.AdminDashboard.LogoUrl),
            ("Settings.MemberDashboard.LogoUrl", input.Settings.MemberDashboard.LogoUrl),
        })
        {
            if (!string.IsNullOrWhiteSpace(value)
                && !Zenvavel.Framework.Core.Assets.ModuleAssets.TryResolve(value, out _))
            {
                ModelState.AddModelError(property, "نشانی تصویر باید از کتابخانهٔ رسانه یا یک دارایی داخلی معتبر انتخاب شود.");
            }
        }
    }

    private static string LegacyCopyright(string value)
        => string.Equals(value, "© {year} آریانت. تمامی حقوق محفوظ است.", StringComparison.Ordinal)
            ? "© {year} {site}. تمامی حقوق محفوظ است."
            : value;
}
