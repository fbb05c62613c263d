using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Api;

namespace Zenvavel.Platform.Features.Api.Api;

/// <summary>
/// The JSON settings API: the registered settings sections, read and written over
/// <c>/api/core/settings</c>.
///
/// <para>
/// Permissions are evaluated for every call — a section the caller cannot read is not returned
/// and 404s (so the API cannot be used to enumerate sections the caller does not know about),
/// and writing requires the section's write permission. Writes go through the section itself.
/// </para>
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/core/settings")]
public sealed class SettingsApiController : ZenvavelApiControllerBase
{
    private readonly IApiSettingsSectionRegistry registry;
    private readonly IPermissionChecker permissions;
    private readonly IActivityLogger activityLogger;

    /// <summary>Creates the controller.</summary>
    public SettingsApiController(
        IApiSettingsSectionRegistry registry,
        IPermissionChecker permissions,
        IActivityLogger activityLogger)
    {
        this.registry = registry;
        this.permissions = permissions;
        this.activityLogger = activityLogger;
    }

    /// <summary>The settings sections the caller may read.</summary>
    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<ApiSettingsSectionModel>>), StatusCodes.Status200OK)]
    public async Task<IActionResult> List(CancellationToken cancellationToken)
    {
        var visible = new List<ApiSettingsSectionModel>();
        foreach (var descriptor in registry.All)
        {
            // Reading is the only gate on listing; sections the caller may not read are omitted,
            // so a restricted section is invisible here, not merely forbidden later on.
            if (!await permissions.IsGrantedAsync(descriptor.ReadPermission, cancellationToken))
            {
                continue;
            }
            // CanWrite is worked out per caller, so the same section can show as writable for one
            // user and read-only for another.
            visible.Add(new ApiSettingsSectionModel(
                descriptor.Key,
                descriptor.Title,
                descriptor.Description,
                CanWrite: await permissions.IsGrantedAsync(descriptor.WritePermission, cancellationToken)));
        }
        return ApiOk<IReadOnlyList<ApiSettingsSectionModel>>(visible);
    }

    /// <summary>One settings section's current values and the groups describing them.</summary>
    [HttpGet("{key}")]
    [ProducesResponseType(typeof(ApiResponse<ApiSettingsValuesModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Get(string key, CancellationToken cancellationToken)
    {
        var section = registry.Find(key);
        if (section is null)
        {
            // An unknown key and an unreadable key give the same response, so the two cannot be
            // told apart.
            return SectionNotFound();
        }
        if (!await permissions.IsGrantedAsync(section.Descriptor.ReadPermission, cancellationToken))
        {
            return SectionNotFound();
        }

        // Values are read only after both the existence and read checks pass, so nothing from a
        // hidden section is ever loaded for the caller.
        var values = await section.ReadAsync(HttpContext.RequestServices, cancellationToken);
        return ApiOk<ApiSettingsValuesModel>(
            new ApiSettingsValuesModel(section.Descriptor.Key, section.Descriptor.Title, values, section.Schema));
    }

    /// <summary>Updates one settings section from a JSON object of its non-secret properties.</summary>
    [HttpPut("{key}")]
    [ProducesResponseType(typeof(ApiResponse<ApiSettingsValuesModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Update(
        string key,
        [FromBody] System.Text.Json.JsonElement payload,
        CancellationToken cancellationToken)
    {
        var section = registry.Find(key);
        if (section is null)
        {
            return SectionNotFound();
        }

        var descriptor = section.Descriptor;
        // Read is checked before write so that a caller without read access gets the same 404 as
        // for an unknown key, instead of a 403 that would confirm the section exists.
        if (!await permissions.IsGrantedAsync(descriptor.ReadPermission, cancellationToken))
        {
            return SectionNotFound();
        }
        // A caller who can read but not write learns the section exists, so 403 is the honest
        // answer here.
        if (!await permissions.IsGrantedAsync(descriptor.WritePermission, cancellationToken))
        {
            return StatusCode(StatusCodes.Status403Forbidden, ApiResponse<object>.Fail(
                new ApiError("forbidden", "اجازهٔ تغییر این بخش تنظیمات را ندارید."), CurrentCulture));
        }
        // The body is checked only after the permission checks, so an unauthorised caller gets 404
        // or 403 whatever body it sent.
        if (!ModelState.IsValid)
        {
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ تنظیمات تغییر نکرد.");
        }

        // The section validates and applies the payload itself; a failure comes back as a
        // validation error and nothing is logged.
        var write = await section.WriteAsync(HttpContext.RequestServices, payload, cancellationToken);
        if (write.IsFailure)
        {
            return ApiValidation(write.Error.Message);
        }
        // The audit entry is written only after a successful write, and it records the key but not
        // the values.
        await activityLogger.LogAsync(
            "settings.updated",
            targetType: "Settings",
            targetId: descriptor.Key,
            comment: "via=api");

        // The section is read again after the write so the response reflects what was actually
        // stored, not the payload as sent.
        var values = await section.ReadAsync(HttpContext.RequestServices, cancellationToken);
        return ApiOk<ApiSettingsValuesModel>(
            new ApiSettingsValuesModel(descriptor.Key, descriptor.Title, values, section.Schema));
    }

    private NotFoundObjectResult SectionNotFound() =>
        ApiNotFound("بخش تنظیمات موردنظر یافت نشد.");
}
