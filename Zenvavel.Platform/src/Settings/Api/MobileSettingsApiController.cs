/*
 * Serves the settings sections that carry mobile access data as a JSON API: a menu list, a section
 * detail, a full replace of a section's values and one action run. Each per-section endpoint first
 * goes through ResolveAsync, which finds the section in the registry and requires its mobile read
 * permission. Writes and actions then check their own permission before the section is touched.
 * Only a successful write or action is recorded by the activity logger with a via=mobile marker.
 * Detail and update responses share one shape built from the section, its freshly read values and
 * VisibleActionsAsync.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>
/// The settings mounted on mobile (<c>/api/mobile/settings</c>): the sections whose
/// <see cref="MobileSettingsAccess"/> is set. Reading needs the section's read
/// permission and writing its write permission, checked with the requester token;
/// an action button lists only the actions marked mobile-eligible whose permission
/// the caller holds, and is executed and audited server-side — a disguised request
/// the caller's permissions don't cover is refused like any other call.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile/settings")]
[RequirePermission("admin.mobile.settings.manage")]
public sealed class MobileSettingsApiController(
    IApiSettingsSectionRegistry registry,
    IPermissionChecker permissions,
    IActivityLogger activityLogger) : ZenvavelApiControllerBase
{
    /// <summary>Lists the settings the caller may reach on mobile (the menu).</summary>
    /// <param name="cancellationToken">Cancels the request.</param>
    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<MobileSettingsSectionItem>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> List(CancellationToken cancellationToken)
    {
        // Walks every registered descriptor; one without mobile access data, or whose read
        // permission the caller lacks, is skipped before any section lookup.
        var visible = new List<MobileSettingsSectionItem>();
        foreach (var descriptor in registry.All)
        {
            var mobile = descriptor.Mobile;
            if (mobile is null
                || !await permissions.IsGrantedAsync(mobile.ReadPermission, cancellationToken))
            {
                continue;
            }

            // The schema revision comes from the section object, so the key is looked up again; a
            // descriptor whose key finds no section is left out of the menu instead of failing the
            // list.
            var section = registry.Find(descriptor.Key);
            if (section is null)
            {
                continue;
            }

            // A listed section costs a second permission check for write; MenuTitle replaces the
            // descriptor title only when it is not null.
            visible.Add(new MobileSettingsSectionItem(
                descriptor.Key,
                mobile.MenuTitle ?? descriptor.Title,
                descriptor.Description,
                mobile.Icon,
                await permissions.IsGrantedAsync(mobile.WritePermission, cancellationToken),
                section.Schema.Revision));
        }

        // Items follow the order of registry.All; an empty registry or a caller with no read
        // grants gets an empty list with 200.
        return ApiOk(visible);
    }

    /// <summary>The section: schema-driven values plus the action ids the caller may run.</summary>
    /// <param name="key">Section key.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    [HttpGet("{key}")]
    [ProducesResponseType(typeof(ApiResponse<MobileSettingsDetail>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Get(string key, CancellationToken cancellationToken)
    {
        // A null result covers an unknown key, a section without mobile access and a missing read
        // grant alike, so all three answer with the same not-found response.
        var resolved = await ResolveAsync(key, cancellationToken);
        if (resolved is null)
        {
            return SectionNotFound();
        }

        var (section, mobile) = resolved.Value;
        // Here the write grant is only reported to the app; Update checks it again on its own
        // before saving.
        var canWrite = await permissions.IsGrantedAsync(mobile.WritePermission, cancellationToken);
        // Values are read through the request's service provider, so the section uses this
        // request's scoped services.
        var values = await section.ReadAsync(HttpContext.RequestServices, cancellationToken);
        return ApiOk(new MobileSettingsDetail(
            section.Descriptor.Key,
            mobile.MenuTitle ?? section.Descriptor.Title,
            section.Descriptor.Description,
            canWrite,
            values,
            section.Schema,
            Actions: await VisibleActionsAsync(section, cancellationToken)));
    }

    /// <summary>Replaces the section's values from the app.</summary>
    /// <param name="key">Section key.</param>
    /// <param name="payload">The section's untyped JSON body.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    [HttpPut("{key}")]
    [ProducesResponseType(typeof(ApiResponse<MobileSettingsDetail>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Update(
        string key, [FromBody] System.Text.Json.JsonElement payload, CancellationToken cancellationToken)
    {
        // Update needs the read grant through ResolveAsync before the write grant; a caller
        // holding only write permission gets 404, not 403.
        var resolved = await ResolveAsync(key, cancellationToken);
        if (resolved is null)
        {
            return SectionNotFound();
        }

        var (section, mobile) = resolved.Value;
        if (!await permissions.IsGrantedAsync(mobile.WritePermission, cancellationToken))
        {
            return Refused("اجازهٔ تغییر این بخش تنظیمات از اپ را ندارید.");
        }

        // The permission check runs before the model-state check, so a caller without write
        // permission gets 403 even when the body failed to bind.
        if (!ModelState.IsValid)
        {
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ تنظیمات تغییر نکرد.");
        }

        // The untyped body goes to the section as is; a failure becomes a validation response with
        // the section's message, and nothing is audited.
        var result = await section.WriteAsync(HttpContext.RequestServices, payload, cancellationToken);
        if (result.IsFailure)
        {
            return ApiValidation(result.Error.Message);
        }

        await activityLogger.LogAsync(
            "settings.updated", "Settings", section.Descriptor.Key, "via=mobile");

        // Values are read back after the write so the response shows what the section stored
        // rather than the payload as sent; CanWrite is true because the write check above passed.
        var values = await section.ReadAsync(HttpContext.RequestServices, cancellationToken);
        return ApiOk(new MobileSettingsDetail(
            section.Descriptor.Key,
            mobile.MenuTitle ?? section.Descriptor.Title,
            section.Descriptor.Description,
            CanWrite: true,
            values,
            section.Schema,
            Actions: await VisibleActionsAsync(section, cancellationToken)));
    }

    /// <summary>Runs one action from the app, guarded by the action's own
    /// permission; the outcome is audited.</summary>
    /// <param name="key">Section key.</param>
    /// <param name="actionId">Stable action id.</param>
    /// <param name="input">The end user's input for the action.</param>
    /// <param name="cancellationToken">Cancels the request.</param>
    [HttpPost("{key}/actions/{actionId}")]
    [EnableRateLimiting("zenvavel-settings-action")]
    [ProducesResponseType(typeof(ApiResponse<MobileSettingsActionOutcome>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Execute(
        string key, string actionId,
        [FromBody] System.Text.Json.JsonElement input, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(key, cancellationToken);
        if (resolved is null)
        {
            return SectionNotFound();
        }

        var (section, _) = resolved.Value;
        // Ids match ignoring case, so "Reset" finds an action with id "reset"; with duplicate ids
        // the first one wins, and its stored Id is what gets executed and logged.
        var action = section.Actions.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, actionId, StringComparison.OrdinalIgnoreCase));
        // An action without a mobile permission answers exactly like an unknown id, so the app
        // can't tell the two apart.
        if (action?.MobilePermission is not { } permission)
        {
            return ApiNotFound("عملیات موردنظر در این بخش تنظیمات وجود ندارد.");
        }

        // Only the action's own permission is checked here, not the section's write permission;
        // the read grant was already required by ResolveAsync.
        if (!await permissions.IsGrantedAsync(permission, cancellationToken))
        {
            return Refused("اجازهٔ انجام این عملیات از اپ را ندارید.");
        }

        if (!ModelState.IsValid)
        {
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ عملیات انجام نشد.");
        }

        var result = await section.ExecuteAsync(
            HttpContext.RequestServices, action.Id, input, cancellationToken);
        if (result.IsFailure)
        {
            return ApiValidation(result.Error.Message);
        }

        // The detail names the action by its stored spelling, e.g. "action=reset;via=mobile"; it
        // is written only after the action succeeded.
        await activityLogger.LogAsync(
            "settings.action", "Settings", section.Descriptor.Key,
            $"action={action.Id};via=mobile");

        return ApiOk(new MobileSettingsActionOutcome(result.Value.Message, result.Value.Data));
    }

    /// <summary>
    /// Returns the section together with its mobile access data, or null when the key is unknown,
    /// the section has no mobile access or the caller lacks its read permission.
    /// </summary>
    private async Task<(IApiSettingsSection Section, MobileSettingsAccess Mobile)?> ResolveAsync(
        string key, CancellationToken cancellationToken)
    {
        var section = registry.Find(key);
        var mobile = section?.Descriptor.Mobile;
        if (mobile is null
            || !await permissions.IsGrantedAsync(mobile.ReadPermission, cancellationToken))
        {
            return null;
        }

        // mobile came from section?., so a non-null mobile means section is non-null too, which
        // makes the null-forgiving operator hold.
        return (section!, mobile);
    }

    /// <summary>The section's actions the requester may run from mobile, in
    /// order: mobile-eligible and permitted.</summary>
    private async Task<IReadOnlyList<MobileSettingsAction>> VisibleActionsAsync(
        IApiSettingsSection section, CancellationToken cancellationToken)
    {
        var visible = new List<MobileSettingsAction>();
        // Actions are sorted by Order ascending; OrderBy is stable, so actions with equal Order
        // keep their declared sequence.
        foreach (var action in section.Actions.OrderBy(item => item.Order))
        {
            // The same rule as Execute: no mobile permission, or a permission the caller lacks,
            // hides the action.
            if (action.MobilePermission is not { } permission
                || !await permissions.IsGrantedAsync(permission, cancellationToken))
            {
                continue;
            }

            // Each kept action is copied field by field into the mobile model.
            visible.Add(new MobileSettingsAction(
                action.Id, action.Title, action.Description, action.Icon, action.Destructive,
                action.ConfirmMessage, action.RefreshesValues, action.Fields));
        }

        return visible;
    }

    private NotFoundObjectResult SectionNotFound() =>
        ApiNotFound("بخش تنظیمات موردنظر یافت نشد.");

    /// <summary>
    /// Builds the 403 body with error code "forbidden", the given message and the current culture,
    /// matching the envelope of the other API results.
    /// </summary>
    private ObjectResult Refused(string message) => StatusCode(
        StatusCodes.Status403Forbidden,
        ApiResponse<object?>.Fail(new ApiError("forbidden", message), CurrentCulture));
}
