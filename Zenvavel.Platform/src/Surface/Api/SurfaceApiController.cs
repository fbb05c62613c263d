/*
 * Serves GET and PUT on api/system/surface, both requiring "admin.surface.manage". Both actions
 * answer with a SurfaceStateModel from ReadStateAsync, which loads the stored SurfaceSettings,
 * turns them into a policy and asks IApiAvailability for the API flag. Update checks the body and
 * the mode, then refuses HeadlessOnly while the API is disabled. It then merges the request into
 * the stored settings, saves them, writes an activity entry, and reads the state again for its
 * response.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Surface.Api;

/// <summary>
/// مدیریت سطح سرویس‌دهی از طریق API.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/system/surface")]
[RequirePermission("admin.surface.manage")]
public sealed class SurfaceApiController : ZenvavelApiControllerBase
{
    private readonly ISettingsService _settings;
    private readonly IApiAvailability _apiAvailability;
    private readonly IActivityLogger _activityLogger;

    /// <summary>ایجاد نمونه از <see cref="SurfaceApiController"/>.</summary>
    public SurfaceApiController(
        ISettingsService settings,
        IApiAvailability apiAvailability,
        IActivityLogger activityLogger)
    {
        _settings = settings;
        _apiAvailability = apiAvailability;
        _activityLogger = activityLogger;
    }

    /// <summary>وضعیت فعلی سطح سرویس‌دهی و حالت‌های قابل انتخاب.</summary>
    [HttpGet]
    [ProducesResponseType(typeof(ApiResponse<SurfaceStateModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        var state = await ReadStateAsync(cancellationToken);

        return ApiOk(state);
    }

    /// <summary>
    /// به‌روزرسانی سطح سرویس‌دهی.
    ///
    /// گزینه «فقط API» وقتی پذیرفته می‌شود که سرویس API فعال باشد؛ وگرنه هیچ سطح فعالی باقی نمی‌ماند
    /// و درخواست با خطای اعتبارسنجی رد می‌شود.
    /// </summary>
    [HttpPut]
    [ProducesResponseType(typeof(ApiResponse<SurfaceStateModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Update(SurfaceUpdateRequest request, CancellationToken cancellationToken)
    {
        // A null request covers an empty body; ModelState covers a missing Mode or a value the
        // converter cannot read.
        if (request is null || ModelState.IsValid is false)
        {
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ سطح سرویس‌دهی تغییر نکرد.");
        }

        // Catches numeric values outside the enum, for example "Mode": 99, which can deserialize
        // without error. The error lists every valid mode name under the "Mode" key.
        if (Enum.IsDefined(request.Mode) is false)
        {
            return ApiValidation("سطح سرویس‌دهی معتبر نیست.",
                new Dictionary<string, string[]>(StringComparer.Ordinal) { ["Mode"] = Enum.GetNames<SiteSurfaceMode>() });
        }

        // Choosing HeadlessOnly while the API is disabled would leave the deployment serving nothing at
        // all.
        if (request.Mode == SiteSurfaceMode.HeadlessOnly
            && await _apiAvailability.IsApiEnabledAsync(cancellationToken) is false)
        {
            return ApiValidation(
                "سرویس API غیرفعال است؛ با انتخاب «فقط API» هیچ سطح فعالی برای این استقرار باقی نمی‌ماند.");
        }

        // Read-modify-write, so stored fields the request does not carry are kept. If the stored
        // RedirectRootToPanel is true and the request omits it, it stays true; an explicit false
        // overwrites it.
        var current = await _settings.GetAsync<SurfaceSettings>(cancellationToken);
        current.Mode = request.Mode;
        current.RedirectRootToPanel = request.RedirectRootToPanel ?? current.RedirectRootToPanel;

        // On failure the method returns before logging, so the activity log records only saves
        // that succeeded.
        var result = await _settings.SaveAsync(current, cancellationToken);
        if (result.IsFailure)
        {
            return ApiValidation(result.Error.Message);
        }

        await _activityLogger.LogAsync(
            "surface.settings.updated",
            "Settings",
            SurfaceSettings.SettingsKey,
            $"mode={current.Mode}; via=api");

        // Reading again rather than echoing current makes the response show the persisted values
        // as mapped through ToPolicy, with a fresh API availability check.
        var state = await ReadStateAsync(cancellationToken);

        return ApiOk(state);
    }

    /// <summary>
    /// The public-site and panel flags come from the policy derived from the settings, not from the
    /// mode alone.
    /// </summary>
    private async Task<SurfaceStateModel> ReadStateAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync<SurfaceSettings>(cancellationToken);
        var policy = settings.ToPolicy();
        var apiEnabled = await _apiAvailability.IsApiEnabledAsync(cancellationToken);

        return new SurfaceStateModel(
            Mode: policy.Mode,
            PublicSiteEnabled: policy.IsPublicSiteEnabled,
            PanelsEnabled: policy.ArePanelsEnabled,
            ApiEnabled: apiEnabled,
            RedirectRootToPanel: policy.RedirectRootToPanel,
            AvailableModes: Enum.GetNames<SiteSurfaceMode>());
    }
}
