/*
 * Admin endpoints for site updates and licensing, rendered as one page plus AJAX actions. Index
 * builds the page model from the current update options, running version, licence lock state and
 * entitlements. Check, Start and Restart go through SystemUpdateService, while ApplyLicense uses
 * the activation service and TestConnection pings the update client. The injected UpdateRunState
 * is shared by Index and Status, so a page load or a poll reports the same in-flight update
 * progress.
 */
using System.Runtime;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.SystemUpdate.Models;
using Zenvavel.Platform.Features.SystemUpdate.Services;

namespace Zenvavel.Platform.Features.SystemUpdate.Controllers;

/// <summary>مدیریت بروزرسانی سایت: بررسی، اعمال و راه‌اندازی مجدد (FR-UPD).</summary>
[Area("Admin")]
[Route("admin/system/update")]
[RequirePermission("admin.system.update")]
[Guide("admin.system.update")]
public sealed class SystemUpdateController(
    SystemUpdateService updateService,
    IUpdateServiceClient client,
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    ISystemVersionProvider systemVersion,
    ISiteLockState lockState,
    ISiteEntitlements entitlements,
    ISiteActivationService activation,
    UpdateRunState state) : Controller
{
    [HttpGet("")]
    public IActionResult Index()
    {
        // CurrentValue is read once, so every options field in the model comes from the same
        // snapshot even if configuration reloads mid-request.
        var options = optionsMonitor.CurrentValue;
        // The capability list has one row per entry in SiteLeaseEntitlements.All, pairing its
        // label with whether this site's entitlements grant it.
        return View(new SystemUpdateViewModel
        {
            CurrentVersion = systemVersion.CurrentVersion,
            IsConfigured = options.IsConfigured,
            IsRegistered = options.IsRegistered,
            SiteId = options.SiteId,
            Channel = options.Channel,
            LicenseExpiresAtUtc = lockState.LicenseExpiresAtUtc,
            LicenseStatus = DescribeLicense(lockState.Reason),
            IsDevelopmentLicense = lockState.IsDevelopmentLicense,
            Capabilities = new List<LicenseCapabilityView>(SiteLeaseEntitlements.All.Select(capability => new LicenseCapabilityView(
                capability,
                SiteEntitlementKeys.Label(capability),
                entitlements.Has(capability)))),
            DotnetVersion = Environment.Version.ToString(),
            OsDescription = RuntimeInformation.OSDescription,
            // Render the live running/completed/failed state so a tab-switch or
            // page refresh resumes into the in-flight update instead of
            // defaulting back to "idle".
            Progress = state.Current,
        });
    }

    /// <summary>
    /// Any lock reason without its own arm, including enum members added later, falls through to
    /// the catch-all label.
    /// </summary>
    private static string DescribeLicense(SiteLockReason reason) => reason switch
    {
        SiteLockReason.None => "فعال",
        SiteLockReason.Activating => "در حال فعال‌سازی",
        SiteLockReason.Banned => "مسدود",
        SiteLockReason.Expired => "منقضی‌شده",
        SiteLockReason.NotRegistered => "ثبت‌نشده",
        SiteLockReason.DomainMismatch => "عدم تطابق دامنه",
        SiteLockReason.ServerFingerprintMismatch => "عدم تطابق سرور",
        SiteLockReason.InstallationIdMismatch => "عدم تطابق آی‌پی",
        SiteLockReason.InvalidSignature => "اتصال لایسنس نامعتبر",
        SiteLockReason.DevelopmentLicenseOnProduction => "لایسنس توسعه روی محیط عملیاتی",
        _ => "نامعتبر",
    };

    /// <summary>
    /// The call fails if the service call fails or the package is missing, and otherwise succeeds
    /// with version details for the client.
    /// </summary>
    [HttpPost("check")]
    public async Task<IActionResult> Check(CancellationToken cancellationToken)
    {
        var result = await updateService.CheckAsync(cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return this.AjaxFailure(result.Error.Message);
        }

        var info = result.Value;
        // The missing-package case is handled before the version comparison, so the user is never
        // told a version is available that cannot be downloaded.
        if (info.PackageUnavailable)
        {
            // The control server knows a newer version but its package is gone — say that
            // plainly instead of round-tripping a doomed download.
            return this.AjaxFailure(info.UnavailableVersion is { Length: > 0 } missing
                ? $"نسخه {missing} روی سرویس کنترل نسخه ثبت شده اما فایل بستهٔ آن در دسترس نیست. تا انتشار مجدد این نسخه، بروزرسانی ممکن نیست."
                : "آخرین نسخهٔ منتشرشده روی سرویس کنترل نسخه فایل بسته ندارد. تا انتشار مجدد آن، بروزرسانی ممکن نیست.");
        }

        // The server's IsNewer flag is passed into the comparison. The "new version" message needs
        // both newer and Available, while both flags are also returned so the client can decide
        // for itself.
        var newer = SystemVersionNumber.IsNewer(info.Version, systemVersion.CurrentVersion, info.IsNewer);
        return this.AjaxSuccess(
            newer && info.Available ? $"نسخه جدید {info.Version} در دسترس است." : "سیستم بروز است.",
            new
            {
                info.Available,
                newer,
                info.Version,
                info.ReleaseNotes,
                info.FileSizeBytes,
                PublishedPersian = info.PublishedAtUtc is { } p ? Framework.Core.Globalization.PersianDate.Format(p) : null,
                systemVersion.CurrentVersion,
            });
    }

    /// <summary>Activates this site with a licence code.</summary>
    [HttpPost("license")]
    public async Task<IActionResult> ApplyLicense([FromForm] string? licenseCode, CancellationToken cancellationToken)
    {
        // The code is trimmed first. Empty, whitespace-only and over-128-character input all get
        // the same prompt message.
        var code = licenseCode?.Trim();
        if (string.IsNullOrWhiteSpace(code) || code.Length > 128)
        {
            return this.AjaxFailure("کد لایسنس را وارد کنید.");
        }

        // The host is empty when the request carries none, and the origin is rebuilt from the
        // request's scheme and host for the activation service.
        var host = Request.Host.Value ?? string.Empty;
        var origin = $"{Request.Scheme}://{Request.Host.Value}";
        var result = await activation.ActivateAsync(
            host,
            origin,
            code,
            cancellationToken).ConfigureAwait(false);

        if (result.IsFailure)
        {
            return this.AjaxFailure(result.Error.Message);
        }

        // The activity logger is resolved optionally. If it is not registered, logging is skipped
        // and the activation still counts as successful.
        if (HttpContext.RequestServices.GetService(typeof(Framework.Core.Auditing.IActivityLogger))
            is Framework.Core.Auditing.IActivityLogger activityLogger)
        {
            // The event name separates a pending transfer from a completed application, with the
            // host recorded as the subject.
            await activityLogger.LogAsync(
                result.Value.TransferPending ? "system.license.transfer_requested" : "system.license.applied",
                "System",
                host,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // expires is null when the result carries no expiry date. Otherwise it is formatted as a
        // Persian date.
        return this.AjaxSuccess(result.Value.Message, new
        {
            pending = result.Value.TransferPending,
            expires = result.Value.LicenseExpiresAtUtc is { } expiry
                ? Framework.Core.Globalization.PersianDate.Format(expiry)
                : null,
            result.Value.Edition,
        });
    }

    [HttpPost("test-connection")]
    public async Task<IActionResult> TestConnection(CancellationToken cancellationToken)
    {
        var result = await client.PingAsync(cancellationToken).ConfigureAwait(false);
        return result.IsSuccess
            ? this.AjaxSuccess("اتصال برقرار است. دامنه ثبت‌شده: " + result.Value.Domain)
            : this.AjaxFailure(result.Error.Message);
    }

    [HttpPost("start")]
    public async Task<IActionResult> Start([FromForm] string? version, CancellationToken cancellationToken)
    {
        // A missing or blank version is rejected here. Valid input is trimmed before it reaches
        // the service.
        if (string.IsNullOrWhiteSpace(version))
        {
            return this.AjaxFailure("نسخه هدف مشخص نیست.");
        }

        var result = await updateService.StartUpdateAsync(version.Trim(), cancellationToken).ConfigureAwait(false);
        return result.IsSuccess ? this.AjaxSuccess("بروزرسانی آغاز شد.") : this.AjaxFailure(result.Error.Message);
    }

    [HttpPost("restart")]
    public async Task<IActionResult> Restart(CancellationToken cancellationToken)
    {
        // StartRestart is synchronous. The reason string embeds the user's name, which is empty
        // when there is no identity.
        var result = updateService.StartRestart($"admin '{User.Identity?.Name}'");
        if (result.IsFailure)
        {
            return this.AjaxFailure(result.Error.Message);
        }

        // Logging happens only after the restart request succeeds, recording the version that was
        // running, and is skipped when no logger is registered.
        if (HttpContext.RequestServices.GetService(typeof(Framework.Core.Auditing.IActivityLogger))
            is Framework.Core.Auditing.IActivityLogger activityLogger)
        {
            await activityLogger.LogAsync("system.update.restarted", "System", systemVersion.CurrentVersion, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }

        return this.AjaxSuccess("سایت در حال راه‌اندازی مجدد است…");
    }

    [HttpGet("status")]
    public IActionResult Status()
    {
        // Current is read once so that stage, percent, message, version and error all describe the
        // same moment. The stage is sent as its enum name.
        var progress = state.Current;
        return Ok(new
        {
            stage = progress.Stage.ToString(),
            progress.Percent,
            progress.Message,
            progress.Version,
            progress.Error,
        });
    }
}
