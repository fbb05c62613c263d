using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Api.Models;

namespace Zenvavel.Platform.Features.Api.Controllers;

[Area("Admin")]
[Route("admin/settings/api")]
[RequirePermission("admin.api.manage")]
public sealed class ApiSettingsController : Controller
{
    private readonly ISettingsService _settings;
    private readonly IApiGroupRegistry _groups;
    private readonly IApiSigningKeyManager _signingKeys;
    private readonly IApiSecurityPolicyAccessor _securityPolicy;
    private readonly ISiteSurfacePolicyProvider _surface;
    private readonly IActivityLogger _activityLogger;

    public ApiSettingsController(
        ISettingsService settings,
        IApiGroupRegistry groups,
        IApiSigningKeyManager signingKeys,
        IApiSecurityPolicyAccessor securityPolicy,
        ISiteSurfacePolicyProvider surface,
        IActivityLogger activityLogger)
    {
        _settings = settings;
        _groups = groups;
        _signingKeys = signingKeys;
        _securityPolicy = securityPolicy;
        _surface = surface;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(CancellationToken cancellationToken)
    {
        var service = await _settings.GetAsync<ApiSettings>(cancellationToken);
        var security = await _settings.GetAsync<ApiSecuritySettings>(cancellationToken);

        var model = new ApiSettingsViewModel
        {
            Service = service,
            Security = security,
            AllowedOriginsText = ApiSettingsViewModel.JoinLines(security.AllowedOrigins),
            AllowedIpAddressesText = ApiSettingsViewModel.JoinLines(security.AllowedIpAddresses)
        };

        Populate(model);

        return View(model);
    }

    [HttpPost("")]
    public async Task<IActionResult> Index(ApiSettingsViewModel input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Lines out of their text boxes; an empty box is a cleared list.
        var addresses = ApiSettingsViewModel.SplitLines(input.AllowedIpAddressesText);
        input.Security.AllowedOrigins = ApiSettingsViewModel.SplitLines(input.AllowedOriginsText);
        input.Security.AllowedIpAddresses = addresses;
        // Both checks run before any save, so a rejected form leaves stored settings untouched.
        Validate(input, addresses);
        await ValidateAgainstSurfaceAsync(input, cancellationToken);

        if (!ModelState.IsValid)
        {
            // Every re-render must call Populate, because display-only fields are not posted back.
            Populate(input);
            return View(input);
        }

        // Service settings are saved before security settings; if the second save fails, the first
        // is already stored.
        var serviceResult = await _settings.SaveAsync(input.Service, cancellationToken);
        if (serviceResult.IsFailure)
        {
            ModelState.AddModelError(string.Empty, serviceResult.Error.Message);
            Populate(input);
            return View(input);
        }

        var securityResult = await _settings.SaveAsync(input.Security, cancellationToken);
        if (securityResult.IsFailure)
        {
            ModelState.AddModelError(string.Empty, securityResult.Error.Message);
            Populate(input);
            return View(input);
        }

        // Republish the live security snapshot so the saved lists take effect.
        await _securityPolicy.RefreshAsync(cancellationToken);
        await _activityLogger.LogAsync("api.settings.updated", targetType: "Settings", targetId: ApiSettings.SettingsKey);

        TempData["Success"] = "تنظیمات سرویس‌ها ذخیره شد.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Creates a new signing key and makes it current.
    ///
    /// A separate action rather than another field on the form: rotating the key
    /// that signs new tokens should take its own deliberate trip rather than
    /// happen because someone saved an unrelated pair of lists.
    /// </summary>
    [HttpPost("signing-key/rotate")]
    public async Task<IActionResult> RotateSigningKey(CancellationToken cancellationToken)
    {
        // On failure the current key stays as it was and the error is shown after a redirect, not
        // on a re-rendered form.
        var result = await _signingKeys.RotateAsync(cancellationToken);
        if (result.IsFailure)
        {
            TempData["Error"] = result.Error.Message;
            return RedirectToAction(nameof(Index));
        }

        await _activityLogger.LogAsync("api.signing_key.rotated", targetType: "Settings",
            targetId: "Api:SigningKey");

        // The message tells the operator that tokens signed earlier keep working until they
        // expire.
        TempData["Success"] = "کلید امضای توکن ساخته و ذخیره شد. توکن‌های قبلی تا پایان اعتبارشان کار می‌کنند.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Field-level checks, so a problem is reported against the field it concerns
    /// rather than as a generic failure after a save has already happened.
    /// </summary>
    private void Validate(ApiSettingsViewModel input, List<string> addresses)
    {
        // An empty list skips the check, so clearing the list is always allowed. If the remote
        // address is null, the matcher decides the outcome.
        if (addresses.Count > 0 && !IpAddressMatcher.Matches(HttpContext.Connection.RemoteIpAddress, addresses))
        {
            // Refuses a list that would lock the requesting address out of the API.
            ModelState.AddModelError(nameof(ApiSettingsViewModel.AllowedIpAddressesText),
                $"نشانی فعلی شما ({HttpContext.Connection.RemoteIpAddress}) در فهرست نیست؛ " +
                "با ذخیرهٔ این فهرست دسترسی خودتان به API قطع می‌شود.");
        }
    }

    /// <summary>
    /// Refuses to turn the API off while the site's surface policy requires it
    /// for recovery: with an API-only surface, disabling the API would leave the
    /// site with no active surface.
    /// </summary>
    private async Task ValidateAgainstSurfaceAsync(ApiSettingsViewModel input, CancellationToken cancellationToken)
    {
        // Only disabling is refused; enabling always goes through.
        if (!input.Service.Enabled && (await _surface.GetPolicyAsync(cancellationToken)).IsRecoveryRequired)
        {
            // The key matches the bound property path so the error appears next to the Enabled
            // field.
            ModelState.AddModelError($"{nameof(ApiSettingsViewModel.Service)}.{nameof(ApiSettings.Enabled)}",
                "سطح سرویس‌دهی این استقرار «فقط API» است؛ تا وقتی سطح سرویس‌دهی تغییر نکند، " +
                "غیرفعال‌کردن API هیچ سطح فعالی برای سایت باقی نمی‌گذارد.");
        }
    }

    private void Populate(ApiSettingsViewModel model)
    {
        model.Groups = _groups.All;
        model.SigningKey = _signingKeys.GetStatus();
        // Null when the connection has no remote address; shown only so the operator can add it to
        // the list.
        model.CurrentIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString();
    }
}
