/*
 * Serves the first-run installation wizard under /installer. It offers the page itself, AJAX
 * endpoints that check a license, test the database connection and run the install, and a
 * completion page. Every action first checks the installation state and answers 404 once the site
 * is installed, so the wizard cannot be rerun. The POST endpoints share the installer rate-limit
 * policy and reply through the AjaxSuccess and AjaxFailure helpers. The site host and URL come
 * from the current request. The completion page needs a saved connection string and then stops the
 * application after its response is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Installation;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Platform.Features.Installer.Models;
using Zenvavel.Platform.Features.Installer.Services;

namespace Zenvavel.Platform.Features.Installer.Controllers;

[Route("installer")]
public sealed class InstallerController : Controller
{
    private readonly IInstallationState _installationState;
    private readonly IDatabaseConnectionTester _connectionTester;
    private readonly IInstallOrchestrator _orchestrator;
    private readonly RestorePayloadLocator _restorePayloadLocator;
    private readonly IUpdateServiceClient _updateClient;
    /// <summary>
    /// When enabled, the license check skips the update service entirely and the wizard defaults to
    /// Free mode.
    /// </summary>
    private readonly ISiteLicenseBypass _licenseBypass;
    private readonly IConfiguration _configuration;
    private readonly IHostApplicationLifetime _applicationLifetime;

    public InstallerController(
        IInstallationState installationState,
        IDatabaseConnectionTester connectionTester,
        IInstallOrchestrator orchestrator,
        RestorePayloadLocator restorePayloadLocator,
        IUpdateServiceClient updateClient,
        ISiteLicenseBypass licenseBypass,
        IConfiguration configuration,
        IHostApplicationLifetime applicationLifetime)
    {
        _installationState = installationState;
        _connectionTester = connectionTester;
        _orchestrator = orchestrator;
        _restorePayloadLocator = restorePayloadLocator;
        _updateClient = updateClient;
        _licenseBypass = licenseBypass;
        _configuration = configuration;
        _applicationLifetime = applicationLifetime;
    }

    [HttpGet("")]
    public IActionResult Index()
    {
        if (_installationState.IsInstalled)
        {
            return NotFound();
        }

        var model = InstallRequest.CreateDefault();

        // When the dev-environment license bypass is active there is no license to
        // pick: default to Free so the wizard never asks for a code it will ignore.
        if (_licenseBypass.IsEnabled)
        {
            model.LicenseMode = InstallLicenseMode.Free;
        }

        // The view also receives the bypass flag and whatever restore payload the locator finds.
        ViewData["LicenseBypassed"] = _licenseBypass.IsEnabled;
        ViewData["RestorePayload"] = _restorePayloadLocator.Find();

        return View(model);
    }

    /// <summary>
    /// Verifies the entered license against the update service without installing anything,
    /// so the wizard can show the edition, expiry and remaining activations before continuing.
    /// </summary>
    [HttpPost("license-check")]
    [EnableRateLimiting("zenvavel-installer")]
    public async Task<IActionResult> LicenseCheck(
        [FromForm] InstallLicenseMode mode, [FromForm] string? licenseKey, CancellationToken cancellationToken)
    {
        if (_installationState.IsInstalled)
        {
            return NotFound();
        }

        if (_licenseBypass.IsEnabled)
        {
            // Dev bypass: no network round trip and nothing to enter.
            return this.AjaxSuccess("حالت توسعه: نصب بدون اتصال به سرویس کنترل نسخه انجام می‌شود.",
                new
                {
                    valid = true, bypassed = true,
                    capabilities = DescribeCapabilities(string.Join(',', SiteLeaseEntitlements.All)),
                });
        }

        // Free mode sends no code even if one was typed. In Key mode the key is trimmed and
        // required, so a key of only spaces fails here before any network call.
        var code = mode == InstallLicenseMode.Free ? null : licenseKey?.Trim();
        if (mode == InstallLicenseMode.Key && string.IsNullOrWhiteSpace(code))
        {
            return this.AjaxFailure("کد لایسنس را وارد کنید.");
        }

        var validation = await _updateClient
            .ValidateLicenseAsync(Request.Host.Value ?? string.Empty, Request.Scheme + "://" + Request.Host.Value, code, cancellationToken)
            .ConfigureAwait(false);
        if (validation.IsFailure)
        {
            return this.AjaxFailure(validation.Error.Message);
        }

        var value = validation.Value;
        // Expiry becomes a Persian date with time, or null when the service gives none. Both the
        // granted and the free-tier entitlements are turned into labels so the wizard can show
        // them side by side.
        var result = new
        {
            valid = value.Valid,
            edition = DescribeEdition(value.Edition),
            licenseDays = value.LicenseDays,
            expiresAt = value.ExpiresAtUtc is { } expiresAt ? PersianDate.Format(expiresAt, withTime: true) : null,
            remainingActivations = value.RemainingActivations,
            freeAvailable = value.FreeAvailable,
            freeLicenseDays = value.FreeLicenseDays,
            capabilities = DescribeCapabilities(value.Entitlements),
            freeCapabilities = DescribeCapabilities(value.FreeEntitlements),
            isDevelopment = value.IsDevelopment,
        };
        // An invalid license still returns the full details. It uses status 422, so the client
        // treats it as a failure while still showing why.
        return value.Valid
            ? this.AjaxSuccess(value.Message, result)
            : this.AjaxFailure(value.Message, errors: null, statusCode: 422, data: result);
    }

    // Maps an entitlement CSV to localized labels for the installer's license step;
    // unknown entries are skipped.
    private static IReadOnlyList<string> DescribeCapabilities(string? entitlements)
    {
        // Null or blank input yields an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(entitlements))
        {
            return [];
        }

        // Entries are trimmed, empty ones dropped and duplicates collapsed. Matching is ordinal,
        // so case must match exactly.
        var granted = entitlements.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.Ordinal);
        // Output follows the order of SiteLeaseEntitlements.All, not the input. With All = [a, b,
        // c] and input " b, a ,zz", the result is the labels of a and then b; zz is dropped.
        var labels = SiteLeaseEntitlements.All
            .Where(granted.Contains)
            .Select(SiteEntitlementKeys.Label)
            .ToList();

        return labels;
    }

    /// <summary>
    /// Known edition codes get a localized label. Any other code is shown unchanged, and null
    /// becomes an empty string.
    /// </summary>
    private static string DescribeEdition(string? edition) => edition switch
    {
        "pro" => "حرفه‌ای",
        "enterprise" => "سازمانی",
        "free" => "رایگان",
        _ => edition ?? string.Empty,
    };

    [HttpPost("test-connection")]
    [EnableRateLimiting("zenvavel-installer")]
    public async Task<IActionResult> TestConnection(
        [Bind(Prefix = "Database")] DatabaseConnectionInfo model, CancellationToken cancellationToken)
    {
        if (_installationState.IsInstalled)
        {
            return NotFound();
        }

        if (!ModelState.IsValid)
        {
            return this.AjaxValidationFailure("اطلاعات پایگاه‌داده کامل نیست.");
        }

        var result = await _connectionTester.TestAsync(model, cancellationToken).ConfigureAwait(false);

        // On success the client also learns whether the target database already exists.
        return result.Success
            ? this.AjaxSuccess(result.Message, new { databaseExists = result.DatabaseExists })
            : this.AjaxFailure(result.Message);
    }

    [HttpPost("install")]
    [EnableRateLimiting("zenvavel-installer")]
    public async Task<IActionResult> Install([FromForm] InstallRequest model, CancellationToken cancellationToken)
    {
        if (_installationState.IsInstalled)
        {
            return NotFound();
        }

        // ModelState covers the property annotations and also the cross-field rules in
        // InstallRequest.Validate.
        if (!ModelState.IsValid)
        {
            return this.AjaxValidationFailure("اطلاعات فرم معتبر نیست. موارد مشخص‌شده را بررسی کنید.");
        }

        // Set after validation from the live request, overwriting anything the form posted for
        // these two properties.
        model.SiteHost = Request.Host.Value ?? string.Empty;
        model.SiteUrl = Request.Scheme + "://" + Request.Host.Value;

        var outcome = await _orchestrator.ExecuteAsync(model, cancellationToken).ConfigureAwait(false);
        if (!outcome.Success)
        {
            // Field-level errors are forwarded only when the orchestrator returned at least one;
            // otherwise only the message is sent.
            return outcome.Errors is { Count: > 0 }
                ? this.AjaxFailure(outcome.Message, errors: outcome.Errors)
                : this.AjaxFailure(outcome.Message);
        }

        // The client is sent on to the completion page, which is where the application stop is
        // scheduled.
        return this.AjaxSuccess(outcome.Message, new { redirectTo = "/installer/complete" });
    }

    [HttpGet("complete")]
    public IActionResult Complete()
    {
        if (_installationState.IsInstalled)
        {
            return NotFound();
        }

        // Only valid once the wizard has persisted a connection string.
        if (string.IsNullOrWhiteSpace(_configuration.GetConnectionString("zenvavel")))
        {
            return Redirect("/installer");
        }

        // Registered before the view is returned, so the stop runs only after this response has
        // been fully sent.
        ScheduleRestart();
        return View();
    }

    private void ScheduleRestart() =>
        Response.OnCompleted(async () =>
        {
            // The two-second pause after the response completes gives the browser time to receive
            // the page before StopApplication begins shutting the host down.
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            _applicationLifetime.StopApplication();
        });
}
