/*
 * Lets administrators holding admin.settings.manage view and save the video player settings. The
 * GET action loads the current VideoPlayerSettings. The POST action cleans the bound input in
 * place, validates it, saves it, logs an activity entry and redirects back. Normalize reports bad
 * URLs through ModelState, so it must run before the validity check.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Media.Player;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Media.Player.Controllers;

[Area("Admin")]
[Route("admin/media/player")]
[RequirePermission("admin.settings.manage")]
public sealed class MediaPlayerSettingsController(
    ISettingsService settings,
    IActivityLogger activityLogger) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var effective = await settings.GetAsync<VideoPlayerSettings>(cancellationToken);
        return View(effective);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(
        VideoPlayerSettings input,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        Normalize(input);

        if (!ModelState.IsValid)
        {
            return View(input);
        }

        var result = await settings.SaveAsync(input, cancellationToken);
        // A failed save becomes a form-wide error, and the typed values are shown again rather
        // than lost.
        if (result.IsFailure)
        {
            ModelState.AddModelError(string.Empty, result.Error.Message);
            return View(input);
        }

        await activityLogger.LogAsync(
            "settings.media_player_updated",
            "Settings",
            VideoPlayerSettings.SettingsKey);

        TempData["Success"] = "تنظیمات پلیر ویدیو ذخیره شد.";
        // Redirecting after success keeps a browser refresh from posting again, and TempData
        // carries the message across the redirect.
        return RedirectToAction(nameof(Index));
    }

    private void Normalize(VideoPlayerSettings input)
    {
        // Blank or whitespace-only values become null, so an empty box clears the setting instead
        // of storing spaces.
        input.BrandUrl = string.IsNullOrWhiteSpace(input.BrandUrl)
            ? null
            : input.BrandUrl.Trim();

        input.BrandLogoUrl = NormalizeUrl(input.BrandLogoUrl, nameof(VideoPlayerSettings.BrandLogoUrl));

        if (string.IsNullOrWhiteSpace(input.BrandName))
        {
            input.BrandName = null;
        }

        input.WatermarkImageUrl = NormalizeUrl(
            input.WatermarkImageUrl,
            nameof(VideoPlayerSettings.WatermarkImageUrl));

        if (string.IsNullOrWhiteSpace(input.WatermarkText))
        {
            input.WatermarkText = null;
        }

        // With neither text nor an image left there is nothing to draw, so watermarking is turned
        // off.
        if (input.WatermarkText is null && input.WatermarkImageUrl is null)
        {
            input.EnableWatermark = false;
        }
    }

    /// <summary>
    /// Returns null for blank input and the trimmed value otherwise. An invalid value still comes
    /// back, with an error under the field name, so the form shows what was typed.
    /// </summary>
    private string? NormalizeUrl(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        // An internal path is one leading slash not followed by another slash or backslash, so
        // "/media/logo.png" passes but "/", "//host/x" and "/\host" fail.
        var isRelative = normalized.Length > 1 &&
                         normalized[0] == '/' &&
                         normalized[1] is not '/' and not '\\';
        var isAbsolute = Uri.TryCreate(
            normalized,
            UriKind.Absolute,
            out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp ||
             uri.Scheme == Uri.UriSchemeHttps);

        if (!isRelative && !isAbsolute)
        {
            ModelState.AddModelError(
                field,
                "نشانی باید یک مسیر داخلی (مثل /media/logo.png) یا نشانی کامل با http یا https باشد.");
            return normalized;
        }

        return normalized;
    }
}
