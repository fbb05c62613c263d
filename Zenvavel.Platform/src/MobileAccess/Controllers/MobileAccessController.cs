/*
 * Serves the admin page for mobile-app access: showing and saving the mobile settings, issuing and
 * revoking one-time pairing codes, revoking paired devices, and streaming published app packages.
 * Page renders go through BuildAsync, which gathers settings, eligible users, app downloads,
 * pending codes and devices into one view model. The pairing and device services are resolved from
 * the service provider at call time. When either one is absent, actions redirect or the page shows
 * empty lists. Outcome messages reach the redirected page through TempData.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Mvc;

using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.MobileAccess.Models;
using Zenvavel.Platform.Features.MobileAccess.Services;

namespace Zenvavel.Platform.Features.MobileAccess.Controllers;

/// <summary>
/// Administrative settings and lifecycle controls for mobile-app pairing.
/// </summary>
[Area("Admin")]
[Route("admin/settings/mobile")]
[RequirePermission("admin.mobile.manage")]
public sealed class MobileAccessController(
    ISettingsService settings, IUserDirectory users, IActivityLogger activity,
    MobileAppDownloadService appDownloads, IServiceProvider services) : Controller
{
    private readonly ISettingsService _settings = settings;
    private readonly IUserDirectory _users = users;
    private readonly IActivityLogger _activity = activity;
    private readonly MobileAppDownloadService _appDownloads = appDownloads;
    private readonly IServiceProvider _services = services;

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var model = await BuildAsync(null, null, cancellationToken).ConfigureAwait(false);
        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(MobileAccessViewModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // On a validation failure the page is rebuilt, but the posted settings replace the stored
        // ones so the admin's edits stay on screen.
        if (!ModelState.IsValid)
        {
            var model = await BuildAsync(null, null, cancellationToken).ConfigureAwait(false);
            model.Settings = input.Settings;
            return View(model);
        }

        var saved = await _settings.SaveAsync(input.Settings, cancellationToken).ConfigureAwait(false);
        if (saved.IsFailure)
        {
            ModelState.AddModelError(string.Empty, saved.Error.Message);
            // After a failed save the model keeps the stored settings, not the posted ones. Only
            // the error message is added.
            var model = await BuildAsync(null, null, cancellationToken).ConfigureAwait(false);
            return View(model);
        }

        await _activity.LogAsync(
            "mobile.settings.updated", "Settings", MobileAccessSettings.SettingsKey,
            null, cancellationToken).ConfigureAwait(false);
        TempData["Success"] = "تنظیمات اتصال اپ موبایل ذخیره شد.";
        // A successful post ends in a redirect, so refreshing the page does not resubmit the form.
        return RedirectToAction(nameof(Index));
    }

    [HttpPost("codes")]
    public async Task<IActionResult> CreateCode([FromForm] string name, [FromForm] Guid userId, CancellationToken cancellationToken)
    {
        // When the pairing service is not registered, issuing is refused with an error message
        // instead of failing.
        if (_services.GetService(typeof(MobilePairingService)) is not MobilePairingService pairing)
        {
            TempData["Error"] = "برای ساخت کد اتصال، سایت باید نصب شده باشد.";
            return RedirectToAction(nameof(Index));
        }

        // A missing name becomes an empty string, and an unreadable current user id becomes
        // Guid.Empty. The site origin and the multi-factor flag of this session are passed along
        // to IssueAsync.
        var issued = await pairing.IssueAsync(
            name ?? string.Empty, userId, CurrentUserId() ?? Guid.Empty, SiteOrigin(),
            IsMultiFactorSession(), cancellationToken).ConfigureAwait(false);
        if (issued.IsFailure)
        {
            TempData["Error"] = issued.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        await _activity.LogAsync(
            "mobile.code.issued", nameof(Domain.MobilePairingCode), issued.Value.Id.ToString(),
            $"for={userId}; name={name}", cancellationToken).ConfigureAwait(false);
        TempData["Success"] = "کد اتصال ساخته شد. فقط همین یک بار نمایش داده می‌شود.";

        // The view is rendered directly instead of redirecting, because the connect string and its
        // QR image exist only in this response. A redirect would lose them.
        var model = await BuildAsync(issued.Value.ConnectString, issued.Value.ExpiresOnUtc, cancellationToken).ConfigureAwait(false);
        return View(nameof(Index), model);
    }

    [HttpPost("codes/{id:guid}/revoke")]
    public async Task<IActionResult> RevokeCode(Guid id, CancellationToken cancellationToken)
    {
        // Without the pairing service there is nothing to revoke, so the request silently returns
        // to the page.
        if (_services.GetService(typeof(MobilePairingService)) is not MobilePairingService pairing)
        {
            return RedirectToAction(nameof(Index));
        }

        var result = await pairing.RevokeAsync(id, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
        }
        else
        {
            await _activity.LogAsync("mobile.code.revoked", nameof(Domain.MobilePairingCode), id.ToString(), null, cancellationToken).ConfigureAwait(false);
            TempData["Success"] = "کد اتصال لغو شد و دیگر قابل استفاده نیست.";
        }

        return RedirectToAction(nameof(Index));
    }

    [HttpPost("devices/{id:guid}/revoke")]
    public async Task<IActionResult> RevokeDevice(Guid id, CancellationToken cancellationToken)
    {
        if (_services.GetService(typeof(MobileDeviceService)) is not MobileDeviceService devices)
        {
            return RedirectToAction(nameof(Index));
        }

        // result.Value picks the success message. A positive count such as 3 gives the message
        // that includes the number, and zero gives the plain one.
        var result = await devices.RevokeAsync(id, "revoked-by-administrator", cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
        }
        else
        {
            TempData["Success"] = result.Value > 0
                ? $"دسترسی دستگاه قطع شد و {result.Value} نشست فعال آن بسته شد."
                : "دسترسی دستگاه قطع شد.";
        }

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Streams the published mobile app package for the given key.
    /// </summary>
    [HttpGet("app/{appKey}/download")]
    public async Task<IActionResult> DownloadApp(string appKey, CancellationToken cancellationToken)
    {
        // The key must match AppKeyPattern before it reaches the download service. Blank keys, or
        // keys with slashes or uppercase letters, get a 404.
        if (string.IsNullOrWhiteSpace(appKey) || !AppKeyPattern.IsMatch(appKey))
        {
            return NotFound();
        }

        var opened = await _appDownloads.OpenAsync(appKey, cancellationToken).ConfigureAwait(false);
        // A failed open returns to the admin page with the error, not a 404.
        if (opened.IsFailure)
        {
            TempData["Error"] = opened.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        var package = opened.Value;
        try
        {
            Response.ContentType = package.ContentType;
            // Content-Length is set only when the package reports a positive length. Otherwise it
            // is left unset.
            if (package.Length is { } length && length > 0)
            {
                Response.ContentLength = length;
            }

            // Inline=false produces an attachment header carrying the package file name, so
            // browsers save the file instead of displaying it.
            Response.Headers.ContentDisposition = new System.Net.Mime.ContentDisposition
            {
                FileName = package.FileName,
                Inline = false,
            }.ToString();
            Response.Headers.CacheControl = "no-store";
            await package.Content.CopyToAsync(Response.Body, cancellationToken).ConfigureAwait(false);
            // The body is already written, so an EmptyResult keeps MVC from writing anything more.
            return new EmptyResult();
        }
        finally
        {
            // The package is disposed whether the copy completes, throws or is cancelled.
            if (package is not null)
            {
                await package.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The issued connect string and expiry are non-null only when called from CreateCode. Only
    /// then does the model get a QR image.
    /// </summary>
    private async Task<MobileAccessViewModel> BuildAsync(
        string issuedConnectString, DateTimeOffset? issuedExpiresOnUtc, CancellationToken cancellationToken)
    {
        var options = await _settings.GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);
        // Users holding admin.mobile.connect are the candidates offered as ConnectableUsers.
        var connectable = await _users.GetUsersGrantedPermissionAsync("admin.mobile.connect", 200, cancellationToken).ConfigureAwait(false);
        var downloads = await _appDownloads.ListAsync(cancellationToken).ConfigureAwait(false);
        var pairing = _services.GetService(typeof(MobilePairingService)) as MobilePairingService;
        var deviceService = _services.GetService(typeof(MobileDeviceService)) as MobileDeviceService;
        // A missing service yields an empty list, so the page still renders.
        var codes = pairing is null
            ? []
            : await pairing.ListPendingAsync(cancellationToken).ConfigureAwait(false);
        var devices = deviceService is null
            ? []
            : await deviceService.ListAsync(cancellationToken).ConfigureAwait(false);

        // Owner ids from codes and devices are merged and de-duplicated, so one FindManyAsync call
        // covers them. For example, two codes and one device for the same user give one id.
        var identities = codes.Select(code => code.UserId)
            .Concat(devices.Select(device => device.UserId))
            .Distinct()
            .ToArray();
        // The lookup is skipped when there are no ids. Copying into a new dictionary lets eligible
        // users be added below.
        var accounts = identities.Length == 0
            ? new Dictionary<Guid, UserDirectoryEntry>()
            : new Dictionary<Guid, UserDirectoryEntry>(await _users.FindManyAsync(identities, cancellationToken).ConfigureAwait(false));
        foreach (var eligible in connectable)
        {
            // TryAdd keeps entries already found by id and adds only connectable users not yet
            // present.
            accounts.TryAdd(eligible.Id, eligible);
        }

        return new MobileAccessViewModel
        {
            Settings = options,
            ConnectableUsers = connectable,
            PendingCodes = codes,
            Devices = devices,
            Accounts = accounts,
            SiteOrigin = SiteOrigin(),
            AppDownloads = downloads,
            IssuedConnectString = issuedConnectString,
            IssuedConnectQrDataUri = BuildConnectQrDataUri(issuedConnectString),
            IssuedExpiresOnUtc = issuedExpiresOnUtc,
            CurrentSessionIsMultiFactor = IsMultiFactorSession(),
        };
    }

    private string SiteOrigin() =>
        $"{Request.Scheme}://{Request.Host.Value}{Request.PathBase}".TrimEnd('/');

    /// <summary>
    /// Renders the one-time connection code as an inline QR image.
    /// </summary>
    private static string BuildConnectQrDataUri(string connectString)
    {
        // Returns null when nothing was issued, so ordinary page loads get no image.
        if (string.IsNullOrWhiteSpace(connectString))
        {
            return null;
        }

        using var generator = new QRCoder.QRCodeGenerator();
        // Error-correction level M lets the code still scan with part of it damaged. GetGraphic(8)
        // draws eight pixels per module, and the PNG bytes are embedded as a base64 data URI.
        using var data = generator.CreateQrCode(connectString, QRCoder.QRCodeGenerator.ECCLevel.M);
        using var png = new QRCoder.PngByteQRCode(data);
        return "data:image/png;base64," + Convert.ToBase64String(png.GetGraphic(8));
    }

    /// <summary>
    /// Yields null when the NameIdentifier claim is missing or is not a Guid.
    /// </summary>
    private Guid? CurrentUserId() =>
        Guid.TryParse(User.FindFirstValue(ClaimTypes.NameIdentifier), out var id) ? id : null;

    /// <summary>
    /// True when any amr claim equals "mfa", compared case-sensitively.
    /// </summary>
    private bool IsMultiFactorSession() =>
        User.FindAll("amr").Any(claim => string.Equals(claim.Value, "mfa", StringComparison.Ordinal));

    /// <summary>
    /// Keys are 2 to 64 characters long. The first is a lowercase letter or digit, followed by
    /// lowercase letters, digits, dots, underscores or hyphens. For example, "android" passes,
    /// while "a" and "../x" do not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AppKeyPattern = new(
        @"^[a-z0-9][a-z0-9._-]{1,63}$", System.Text.RegularExpressions.RegexOptions.Compiled);
}
