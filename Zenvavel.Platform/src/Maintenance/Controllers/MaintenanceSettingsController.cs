/*
 * Maintenance-mode settings page for the admin. The GET action reads the stored
 * MaintenanceSettings and flattens them into the view model, turning UTC times into
 * Persian-calendar text and each list into one entry per line. The POST action parses those fields
 * back, saves the settings, then either switches the mode or stamps the unchanged one through
 * MaintenanceSwitchService, and redirects on success. DescribeAsync fills the display-only fields
 * on every path that renders the view, including a redisplay after a validation or switch failure.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Maintenance.Models;
using Zenvavel.Platform.Features.Maintenance.Services;

namespace Zenvavel.Platform.Features.Maintenance.Controllers;

/// <summary>
/// The maintenance switch under Settings: shows the current mode and switches it through
/// <see cref="MaintenanceSwitchService"/>, with the page's messages, window and exceptions.
/// </summary>
[Area("Admin")]
[Route("admin/settings/maintenance")]
[RequirePermission("admin.maintenance.manage")]
public sealed class MaintenanceSettingsController(ISettingsService settings, MaintenanceSwitchService switches) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var stored = await settings.GetAsync<MaintenanceSettings>(cancellationToken);
        // Links become one "Label | Url" line each, the form the POST splits back on the first
        // '|'; a blank bypass query key is shown as "preview".
        var model = new MaintenanceSettingsViewModel
        {
            Mode = stored.Mode, ShowCountdown = stored.ShowCountdown, RetryAfterSeconds = stored.RetryAfterSeconds,
            StartsAtLocal = PersianDate.Format(ToOffset(stored.StartsAtUtc), withTime: true),
            EndsAtLocal = PersianDate.Format(ToOffset(stored.EndsAtUtc), withTime: true),
            Title = stored.Title, Headline = stored.Headline, MessageHtml = stored.MessageHtml, LogoUrl = stored.LogoUrl,
            BackgroundImageUrl = stored.BackgroundImageUrl, ContactEmail = stored.ContactEmail, ContactPhone = stored.ContactPhone,
            LinksText = string.Join('\n', stored.Links.Select(link => link.Label + " | " + link.Url)),
            CustomCss = stored.CustomCss, FooterNote = stored.FooterNote,
            AllowedIpsText = string.Join('\n', stored.AllowedIps), AllowedPathsText = string.Join('\n', stored.AllowedPaths),
            AllowedUserNamesText = string.Join('\n', stored.AllowedUserNames), AllowedRolesText = string.Join('\n', stored.AllowedRoles),
            AllowedUserAgentsText = string.Join('\n', stored.AllowedUserAgents),
            AllowBypassPermission = stored.AllowBypassPermission, BypassLinkEnabled = stored.BypassLinkEnabled,
            BypassQueryKey = string.IsNullOrWhiteSpace(stored.BypassQueryKey) ? "preview" : stored.BypassQueryKey,
        };

        // DescribeAsync reads the settings and switch state again, so the display-only fields
        // reflect storage rather than anything in the model.
        return View(await DescribeAsync(model, cancellationToken));
    }

    /// <summary>Saves the page and exceptions, then switches the mode through the service (its lockout check and log).</summary>
    [HttpPost("")]
    public async Task<IActionResult> Index(MaintenanceSettingsViewModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        // ReadLocal records a model error for unparseable text, so both dates are read before
        // ModelState.IsValid is checked, and a bad date stops the save.
        var startsAt = ReadLocal(input.StartsAtLocal, nameof(input.StartsAtLocal));
        var endsAt = ReadLocal(input.EndsAtLocal, nameof(input.EndsAtLocal));
        if (!ModelState.IsValid)
        {
            // The posted input is shown again as entered, not the stored settings.
            return View(await DescribeAsync(input, cancellationToken));
        }

        var stored = await settings.GetAsync<MaintenanceSettings>(cancellationToken);
        // This is computed before any field is copied; stored.Mode is not assigned from the input
        // here, so a new mode reaches storage only through SetModeAsync.
        var modeChanged = stored.Mode != input.Mode;
        (stored.StartsAtUtc, stored.EndsAtUtc) = (startsAt, endsAt);
        (stored.Title, stored.Headline, stored.MessageHtml) = (input.Title, input.Headline, input.MessageHtml);
        (stored.LogoUrl, stored.BackgroundImageUrl, stored.ShowCountdown) = (input.LogoUrl, input.BackgroundImageUrl, input.ShowCountdown);
        (stored.ContactEmail, stored.ContactPhone, stored.CustomCss, stored.FooterNote) = (input.ContactEmail, input.ContactPhone, input.CustomCss, input.FooterNote);
        stored.RetryAfterSeconds = input.RetryAfterSeconds;
        // Each line splits at its first '|' only, with both parts trimmed: "Help | /help" gives
        // Label "Help" and Url "/help", while a line with no '|' uses the whole line as both.
        stored.Links = [.. Lines(input.LinksText).Select(line => line.Split('|', 2, StringSplitOptions.TrimEntries))
            .Select(parts => new MaintenanceLink { Label = parts[0], Url = parts.Length > 1 ? parts[1] : parts[0] })];
        stored.AllowedIps = Lines(input.AllowedIpsText);
        stored.AllowedPaths = Lines(input.AllowedPathsText);
        stored.AllowedUserNames = Lines(input.AllowedUserNamesText);
        stored.AllowedRoles = Lines(input.AllowedRolesText);
        stored.AllowedUserAgents = Lines(input.AllowedUserAgentsText);
        (stored.AllowBypassPermission, stored.BypassLinkEnabled, stored.BypassQueryKey) = (input.AllowBypassPermission, input.BypassLinkEnabled, input.BypassQueryKey);

        // A failed save becomes the result itself, so neither SetModeAsync nor StampAsync runs
        // after it.
        var saved = await settings.SaveAsync(stored, cancellationToken);
        Result switched = saved.IsFailure ? saved
            : modeChanged ? await switches.SetModeAsync(input.Mode, "admin", cancellationToken)
            : await switches.StampAsync(cancellationToken);
        if (switched.IsFailure)
        {
            // The empty key makes this a model-level error rather than one tied to a field.
            ModelState.AddModelError(string.Empty, switched.Error.Message);
            return View(await DescribeAsync(input, cancellationToken));
        }

        // The preview link needs a key; the first save with the link on makes one.
        if (stored.BypassLinkEnabled && string.IsNullOrEmpty(stored.BypassToken))
        {
            await switches.RegenerateTokenAsync("admin", cancellationToken);
        }

        TempData["Success"] = "تنظیمات حالت تعمیرات ذخیره شد.";
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("regenerate-token")]
    public async Task<IActionResult> RegenerateToken(CancellationToken cancellationToken)
    {
        var result = await switches.RegenerateTokenAsync("admin", cancellationToken);
        // One TempData key is chosen by outcome, "Success" with a fixed message or "Error" with
        // the service's message.
        TempData[result.IsSuccess ? "Success" : "Error"] = result.IsSuccess ? "لینک پیش‌نمایش تازه ساخته شد." : result.Error.Message;
        return RedirectToAction(nameof(Index));
    }

    /// <summary>The display-only values: the switch's state, the caller's address and the preview link.</summary>
    private async Task<MaintenanceSettingsViewModel> DescribeAsync(MaintenanceSettingsViewModel model, CancellationToken cancellationToken)
    {
        var stored = await settings.GetAsync<MaintenanceSettings>(cancellationToken);
        var state = await switches.GetStateAsync(cancellationToken);
        // A stored mode only shows as effective while the switch reports it is holding now;
        // otherwise the page shows Off.
        model.EffectiveMode = state.IsHoldingNow ? stored.Mode : Framework.Core.Maintenance.MaintenanceMode.Off;
        // A null start compares as false, so an unscheduled window is never shown as ahead.
        model.IsScheduledAhead = stored.StartsAtUtc > DateTime.UtcNow;
        model.LastChangedBy = state.LastChangedBy;
        model.LastChangedAtDisplay = PersianDate.Format(ToOffset(state.LastChangedAtUtc), withTime: true);
        model.CurrentIp = HttpContext.Connection.RemoteIpAddress?.ToString();
        var policy = stored.ToPolicy();
        model.BypassUrl = policy.BypassToken is { } token ? $"{Request.Scheme}://{Request.Host}/?{policy.BypassQueryKey}={token}" : null;
        // The whole state also goes to ViewData for the view beyond the copied fields.
        ViewData["State"] = state;
        return model;
    }

    /// <summary>A date and time entered in the server's zone (Jalali or Gregorian), stored as UTC; blank is none.</summary>
    private DateTime? ReadLocal(string? text, string field)
    {
        // Blank input means no time and adds no error.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        if (PersianDate.TryParseDateTime(text, out var moment))
        {
            return moment.UtcDateTime;
        }

        ModelState.AddModelError(field, "تاریخ و زمان معتبر نیست.");
        return null;
    }

    /// <summary>
    /// Stored values are treated as UTC whatever their Kind, giving an offset of zero before
    /// formatting.
    /// </summary>
    private static DateTimeOffset? ToOffset(DateTime? utc) =>
        utc is { } value ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)) : null;

    /// <summary>
    /// Only '\n' splits lines; a trailing '\r' from browser CRLF input is removed by TrimEntries,
    /// and null or blank text gives an empty list.
    /// </summary>
    private static List<string> Lines(string? text) =>
        [.. (text ?? string.Empty).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];
}
