/*
 * Serves the admin page where this server's ffmpeg and ffprobe paths are viewed, saved and tested.
 * The GET action loads the stored settings. The POST action normalizes both paths and checks them
 * against the configured allowed roots; it re-renders the form on errors or a failed save, and
 * otherwise saves, invalidates the toolchain, logs the change and redirects. Test runs the
 * diagnostics, logs whether they passed and returns the report as an AJAX payload. BuildAsync
 * assembles the view model for every render, including where the effective ffmpeg path comes from.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Media;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Media;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Media.Toolchain.Models;

namespace Zenvavel.Platform.Features.Media.Toolchain.Controllers;

/// <summary>
/// Admin page for where this server's ffmpeg and ffprobe live, with an
/// action that runs the toolchain self-test.
/// </summary>
[Area("Admin")]
[Route("admin/media/toolchain")]
[RequirePermission("admin.settings.manage")]
public sealed class MediaToolchainSettingsController : Controller
{
    // Form fields are named Settings.*, so submitted values bind to the
    // settings and field errors appear under them.
    private const string FormPrefix = "Settings";

    private readonly ISettingsService _settings;
    private readonly IMediaToolchain _toolchain;
    private readonly IMediaToolchainDiagnostics _diagnostics;
    private readonly IOptions<MediaToolchainOptions> _options;
    private readonly IActivityLogger _activityLogger;

    public MediaToolchainSettingsController(
        ISettingsService settings,
        IMediaToolchain toolchain,
        IMediaToolchainDiagnostics diagnostics,
        IOptions<MediaToolchainOptions> options,
        IActivityLogger activityLogger)
    {
        _settings = settings;
        _toolchain = toolchain;
        _diagnostics = diagnostics;
        _options = options;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var current = await _settings.GetAsync<MediaToolchainSettings>(cancellationToken);
        var model = await BuildAsync(current, cancellationToken);
        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(
        [Bind(Prefix = FormPrefix)] MediaToolchainSettings input,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Normalize runs before the validity check because it both adds model errors and rewrites
        // the two paths, so a redisplayed form shows the normalized or trimmed values.
        Normalize(input);

        if (!ModelState.IsValid)
        {
            // The rejected input, not the stored settings, is rebuilt into the page, so the
            // submitted values stay on screen.
            var current = await BuildAsync(input, cancellationToken);
            return View(current);
        }

        var saved = await _settings.SaveAsync(input, cancellationToken);
        if (saved.IsFailure)
        {
            // A save failure is shown as a form-level error under the empty key.
            ModelState.AddModelError(string.Empty, saved.Error.Message);
            var current = await BuildAsync(input, cancellationToken);
            return View(current);
        }

        // Invalidate is called only after a successful save; an invalid or failed submission
        // leaves the toolchain untouched.
        _toolchain.Invalidate();
        // The log detail names the saved ffmpeg path, or auto-detect when the path is null or
        // empty.
        await _activityLogger.LogAsync(
            "settings.media_toolchain_updated",
            FormPrefix,
            MediaToolchainSettings.SettingsKey,
            input.FfmpegPath is { Length: > 0 } f ? "ffmpeg: " + f : "ffmpeg: auto-detect");

        TempData["Success"] = "تنظیمات ابزار پردازش ویدیو ذخیره شد.";
        // Redirecting after success reloads the page with GET, and TempData carries the success
        // message across that redirect.
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("test")]
    public async Task<IActionResult> Test(CancellationToken cancellationToken)
    {
        // The run is logged as passed or failed before the report is shaped for the response.
        var report = await _diagnostics.RunAsync(cancellationToken);

        await _activityLogger.LogAsync(
            "settings.media_toolchain_tested",
            FormPrefix,
            MediaToolchainSettings.SettingsKey,
            report.Succeeded ? "passed" : "failed");

        // Anonymous objects give the payload lower-case property names; status is the enum name in
        // lower case, and elapsed seconds are rounded to one decimal, as in the settings API
        // action.
        var checks = report.Checks.Select(check => new
        {
            id = check.Id,
            title = check.Title,
            status = check.Status.ToString().ToLowerInvariant(),
            message = check.Message,
            detail = check.Detail
        });

        var payload = new
        {
            succeeded = report.Succeeded,
            elapsedSeconds = Math.Round(report.Elapsed.TotalSeconds, 1),
            checks
        };

        // The response is an AJAX success whether or not the checks passed; the message and the
        // succeeded flag carry the outcome.
        return this.AjaxSuccess(
            report.Succeeded
                ? "همهٔ بررسی\u200cها موفق بود؛ این سرور می\u200cتواند ویدیو پردازش کند."
                : "آزمون کامل نشد. جزئیات هر مرحله در جدول زیر است.",
            payload);
    }

    /// <summary>
    /// Normalizes both paths and records a field error for any path that
    /// is invalid or outside the allowed roots.
    /// </summary>
    private void Normalize(MediaToolchainSettings input)
    {
        input.FfmpegPath = Validate(input.FfmpegPath, MediaToolchainBinary.Ffmpeg, $"{FormPrefix}.{nameof(input.FfmpegPath)}");
        input.FfprobePath = Validate(input.FfprobePath, MediaToolchainBinary.Ffprobe, $"{FormPrefix}.{nameof(input.FfprobePath)}");
    }

    /// <summary>
    /// Returns the value to keep in the form. On a normalization failure it records TryNormalize's
    /// error and keeps the trimmed raw input; otherwise it keeps the normalized path, adding an
    /// error when IsUnderAllowedRoot rejects it.
    /// </summary>
    private string? Validate(string? value, MediaToolchainBinary binary, string field)
    {
        if (!MediaToolchainPath.TryNormalize(value, binary, out var normalized, out var error))
        {
            ModelState.AddModelError(field, error!);
            return value?.Trim();
        }

        // A null normalized result skips the root check entirely, so no root error is added for
        // it.
        if (normalized is not null &&
            !MediaToolchainPath.IsUnderAllowedRoot(
                normalized,
                [.. _options.Value.AllowedRoots]))
        {
            ModelState.AddModelError(field,
                "این مسیر بیرون از پوشه\u200cهایی است که پیکربندی سرور اجازه داده. با مدیر سرور تماس بگیرید یا مسیر را داخل همان پوشه\u200cها بگذارید.");
            return normalized;
        }

        return normalized;
    }

    private async Task<MediaToolchainViewModel> BuildAsync(
        MediaToolchainSettings current,
        CancellationToken cancellationToken)
    {
        var options = _options.Value;

        return new MediaToolchainViewModel
        {
            Settings = current,
            Info = await _toolchain.DescribeAsync(cancellationToken),
            Origin = !string.IsNullOrWhiteSpace(current.FfmpegPath)
                ? MediaToolchainPathOrigin.Panel
                : !string.IsNullOrWhiteSpace(options.FfmpegPath)
                    ? MediaToolchainPathOrigin.Configuration
                    : MediaToolchainPathOrigin.Detected,
            ConfiguredFfmpegPath = options.FfmpegPath,
            DisabledByConfiguration = options.Disabled,
            AllowedRoots = [.. options.AllowedRoots]
        };
    }
}
