using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Maintenance.Services;

namespace Zenvavel.Platform.Features.Maintenance.Api;

/// <summary>بدنهٔ درخواست تغییر وضعیت حالت تعمیرات.</summary>
// ReSharper disable once ClassNeverInstantiated.Global
public sealed record MobileMaintenanceRequest(string? Mode);

/// <summary>
/// وضعیت حالت تعمیرات سایت و تغییر آن از اپ موبایل (<c>GET</c>/<c>POST /api/mobile/maintenance</c>،
/// قرارداد عمومی <see cref="ApiResponse{T}"/>).
/// <para>وضعیت را با همان <see cref="MaintenanceSwitchService"/>ی می‌خواند و می‌نویسد که
/// <c>MaintenanceSettingsApiSection</c> هم به کار می‌برد.</para>
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile/maintenance")]
public sealed class MobileMaintenanceApiController : ZenvavelApiControllerBase
{
    private readonly MaintenanceSwitchService switches;

    public MobileMaintenanceApiController(MaintenanceSwitchService switches)
    {
        this.switches = switches;
    }

    /// <summary>وضعیت فعلی حالت تعمیرات.</summary>
    [HttpGet]
    [RequirePermission("admin.mobile.maintenance.view")]
    [ProducesResponseType(typeof(ApiResponse<MaintenanceState>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        var state = await switches.GetStateAsync(cancellationToken);

        return ApiOk(state);
    }

    /// <summary>
    /// تغییر وضعیت به‌نام سرچشمهٔ <c>mobile-topbar</c>. حالت نامعتبر با پیام به میدانِ <c>mode</c>
    /// برگردانده می‌شود تا اپ نشانش دهد.
    /// </summary>
    [HttpPost]
    [RequirePermission("admin.mobile.maintenance.manage")]
    [EnableRateLimiting("zenvavel-settings-action")]
    [ProducesResponseType(typeof(ApiResponse<MaintenanceState>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Set([FromBody] MobileMaintenanceRequest? request, CancellationToken cancellationToken)
    {
        // A null body or a binding error stops here, before any mode parsing, so the site state is
        // left unchanged.
        if (!ModelState.IsValid || request is null)
        {
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ وضعیت سایت تغییر نکرد.");
        }

        // Enum.TryParse returns false on a null Mode, and IsDefined rejects numeric values outside
        // the enum, so only named modes pass.
        if (!Enum.TryParse(request.Mode, ignoreCase: true, out MaintenanceMode mode)
            || !Enum.IsDefined(mode))
        {
            // The error is keyed to the "mode" field so the app can show it beside that input.
            return ApiValidation(
                "وضعیت درخواستی معتبر نیست.",
                new Dictionary<string, string[]>
                {
                    ["mode"] = ["یکی از مقادیر «Off»، «Maintenance» یا «ComingSoon» را بفرستید."]
                });
        }

        var changed = await switches.SetModeAsync(mode, "mobile-topbar", cancellationToken);

        // A failure from the switch service is returned as a validation response with its message,
        // not as a server error.
        return changed.IsFailure
            ? ApiValidation(changed.Error.Message, null)
            : ApiOk(changed.Value);
    }
}
