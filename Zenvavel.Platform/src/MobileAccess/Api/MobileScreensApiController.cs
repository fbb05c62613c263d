/*
 * Exposes the mobile-screen registry over HTTP. Each route first resolves a screen by key through
 * ResolveAsync, which hides unknown and unreadable screens alike. It then checks that the screen
 * implements the capability interface the route needs (dashboard, collection, record, media,
 * thread, upload or lookup) and delegates to it with the request's service provider. Screen
 * implementations return result objects, and the controller turns failures into validation or
 * not-found responses and successes into ApiOk envelopes. Write-guarded paths call CanWriteAsync,
 * and read-only callers get views trimmed of create options, send rights and unpermitted actions.
 * Creates, updates, actions, thread replies and upload completions are logged only after the
 * screen reports success.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Mobile;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

/// <summary>
/// Enumerates the declarative screens that are both enabled for mobile access
/// and readable by the current principal. Visibility is governed by each
/// descriptor's read permission.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile/screens")]
[RequirePermission("admin.mobile.screens.access")]
public sealed class MobileScreensApiController : ZenvavelApiControllerBase
{
    /// <summary>
    /// Source of screens and descriptors: List walks All, and every other route looks up a single
    /// key with Find.
    /// </summary>
    private readonly IMobileScreenRegistry registry;
    /// <summary>
    /// Answers every read, write and action permission check. Each check is awaited one at a time,
    /// so a single request may make several calls.
    /// </summary>
    private readonly IPermissionChecker permissions;
    /// <summary>
    /// Receives an entry after a successful create, update, action, thread reply or upload
    /// completion, never after a refusal or failure.
    /// </summary>
    private readonly IActivityLogger activityLogger;

    /// <summary>
    /// The dependencies arrive through constructor injection and are stored without any checks.
    /// </summary>
    public MobileScreensApiController(
        IMobileScreenRegistry registry,
        IPermissionChecker permissions,
        IActivityLogger activityLogger)
    {
        this.registry = registry;
        this.permissions = permissions;
        this.activityLogger = activityLogger;
    }

    /// <summary>
    /// Returns a dashboard snapshot for the screen. An invalid window or a
    /// failed snapshot becomes a validation result.
    /// </summary>
    [HttpGet("{key}/dashboard")]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    [ProducesResponseType(typeof(ApiResponse<MobileDashboardSnapshot>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Dashboard(
        string key,
        CancellationToken cancellationToken,
        [FromQuery] int minutes = 15,
        [FromQuery] int maxPoints = 240,
        [FromQuery] bool includeHistory = true)
    {
        // An unknown key, an unreadable screen and a screen that is not a dashboard all end in the
        // same not-found response, so the caller cannot tell them apart.
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileDashboardScreen dashboard)
            return ScreenNotFound();

        // Defaults are 15 minutes, 240 points and history included when the query string omits
        // them. The range check lives in MobileDashboardQuery.IsValid while the message returned
        // below is a fixed literal, so changing the limits means changing that text as well.
        var query = new MobileDashboardQuery(minutes, maxPoints, includeHistory);
        if (!query.IsValid)
            return ApiValidation(
                "بازه باید بین ۱ تا ۱۴۴۰ دقیقه و تعداد نمونه بین ۲ تا ۷۲۰ باشد.",
                null);

        // The request's service provider is handed to the screen so it can resolve per-request
        // services. A failed snapshot is reported with the screen's own error message.
        var result = await dashboard.GetDashboardAsync(
            HttpContext.RequestServices, query, cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk(result.Value);
    }

    [HttpGet("")]
    [ProducesResponseType(typeof(ApiResponse<IReadOnlyList<MobileScreenListItem>>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> List(CancellationToken cancellationToken)
    {
        // Builds the menu. A descriptor appears only when the caller holds its read permission and
        // the registry can still resolve its key to a screen. The output keeps the order of
        // registry.All, and this method does no sorting by section or MenuOrder.
        var visible = new List<MobileScreenListItem>();
        foreach (var descriptor in registry.All)
        {
            // The read check runs before Find, so screens the caller may not read cost no lookup.
            if (!await permissions.IsGrantedAsync(descriptor.ReadPermission, cancellationToken))
                continue;
            // A descriptor whose key no longer resolves to a screen is dropped rather than listed
            // with an empty kinds list.
            if (registry.Find(descriptor.Key) is not { } screen)
                continue;

            // CanWriteAsync is a second permission call for each visible screen, so every listed
            // screen costs up to two permission checks.
            visible.Add(new MobileScreenListItem(
                descriptor.Key, descriptor.Title, descriptor.Description, descriptor.Icon,
                new MobileScreenSectionView(
                    descriptor.Section.Id, descriptor.Section.Title, descriptor.Section.Icon, descriptor.Section.Order),
                descriptor.MenuOrder,
                await CanWriteAsync(descriptor, cancellationToken),
                KindsOf(screen)));
        }

        return ApiOk<IReadOnlyList<MobileScreenListItem>>(visible);
    }

    [HttpGet("{key}")]
    [ProducesResponseType(typeof(ApiResponse<MobileScreenDetail>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Get(string key, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is null)
            return ScreenNotFound();

        var descriptor = screen.Descriptor;
        // Computed once and used both to trim the schema and to set the detail's write flag.
        var canWrite = await CanWriteAsync(descriptor, cancellationToken);
        // Only collection screens carry a schema. Any other screen yields null here, and the
        // detail then carries no schema.
        var schema = (screen as IMobileCollectionScreen)?.CollectionSchema;
        // Read-only callers get the schema with an empty CreateOptions list, so no create entry
        // points are offered. The with-expression builds a copy and leaves the screen's own schema
        // as it was. No copy is made when there are no options to remove.
        if (schema is not null && !canWrite && schema.CreateOptions.Count > 0)
            schema = schema with { CreateOptions = Array.Empty<MobileCreateOption>() };

        // Actions are filtered by their own permissions, not by canWrite, so a read-only caller
        // may still see actions it has been granted.
        return ApiOk(new MobileScreenDetail(
            descriptor.Key, descriptor.Title, descriptor.Description, descriptor.Icon,
            canWrite, KindsOf(screen), schema, await VisibleActionsAsync(screen, cancellationToken)));
    }

    [HttpGet("{key}/items")]
    [ProducesResponseType(typeof(ApiResponse<MobileCollectionResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Items(
        string key, [FromQuery] int page, [FromQuery] string? search, [FromQuery] string? sort,
        CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileCollectionScreen collection)
            return ScreenNotFound();

        // Every query parameter except page, search and sort becomes a filter, with keys matched
        // ignoring case. For example, ?page=2&Status=open&owner= yields the single filter
        // Status=open, because the blank owner value is dropped.
        var filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Request.Query)
        {
            if (ReservedQueryKeys.Contains(entry.Key))
                continue;
            // StringValues.ToString joins repeated values with commas, so ?tag=a&tag=b gives the
            // single filter value "a,b".
            var value = entry.Value.ToString();
            // Blank values are skipped. A key sent twice with different letter case overwrites the
            // earlier entry because of the case-insensitive comparer.
            if (!string.IsNullOrWhiteSpace(value))
                filters[entry.Key] = value;
        }

        // Blank search and sort are sent as null so the screen sees only one form of absence. The
        // raw page number goes through NormalizePage first.
        var result = await collection.QueryAsync(
            HttpContext.RequestServices,
            new MobileCollectionQuery
            {
                Page = NormalizePage(page),
                Search = string.IsNullOrWhiteSpace(search) ? null : search,
                Sort = string.IsNullOrWhiteSpace(sort) ? null : sort,
                Filters = filters
            },
            cancellationToken);

        if (result.IsFailure)
            return ApiValidation(result.Error.Message, null);

        // Items and facets form the response body, while page, page size and total go into the
        // separate page info.
        var page0 = result.Value;
        return ApiOk(
            new MobileCollectionResult(page0.Items, page0.Facets),
            new ApiPageInfo(page0.Page, page0.PageSize, page0.TotalItems));
    }

    [HttpGet("{key}/new")]
    [ProducesResponseType(typeof(ApiResponse<MobileRecordView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> New(string key, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileRecordScreen record)
            return ScreenNotFound();

        // Opening a blank form counts as a write. A caller without the write permission gets 403
        // before any initial values are computed.
        if (!await CanWriteAsync(record.Descriptor, cancellationToken))
            return Refused("اجازهٔ افزودن در این صفحه را ندارید.");

        // Unlike Items, every query parameter is passed through as an initial value, including
        // blank values and the page, search and sort names.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in Request.Query)
            values[entry.Key] = entry.Value.ToString();

        var initial = await record.NewAsync(HttpContext.RequestServices, values, cancellationToken);
        // The view is marked writable outright because the write check above has already passed.
        return initial.IsFailure
            ? ApiValidation(initial.Error.Message, null)
            : ApiOk(ToView(initial.Value, canWrite: true));
    }

    [HttpGet("{key}/items/{id}")]
    [ProducesResponseType(typeof(ApiResponse<MobileRecordView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Item(string key, string id, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileRecordScreen record)
            return ScreenNotFound();

        // A failed read is answered as not-found rather than as a validation result, whatever
        // reason the screen gives.
        var result = await record.GetAsync(HttpContext.RequestServices, id, cancellationToken);
        if (result.IsFailure)
            return ApiNotFound(result.Error.Message);

        // The write check runs only after the record is found, so a missing record costs no write
        // check.
        var canWrite = await CanWriteAsync(record.Descriptor, cancellationToken);
        return ApiOk(ToView(result.Value, canWrite));
    }

    [HttpGet("{key}/items/{id}/media")]
    [ProducesResponseType(typeof(ApiResponse<MobileMedia>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Media(string key, string id, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileMediaScreen media)
            return ScreenNotFound();

        // Media needs only the screen's read permission; no write check is made.
        var result = await media.GetMediaAsync(HttpContext.RequestServices, id, cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk(result.Value);
    }

    [HttpGet("{key}/items/{id}/thread")]
    [ProducesResponseType(typeof(ApiResponse<MobileThreadResult>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Thread(string key, string id, [FromQuery] int page, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileThreadScreen thread)
            return ScreenNotFound();

        // The thread page is normalised the same way as collection pages.
        var result = await thread.GetThreadAsync(
            HttpContext.RequestServices,
            id,
            new MobileThreadQuery { Page = NormalizePage(page) },
            cancellationToken);
        // As with Item, a failed thread fetch becomes a not-found response.
        if (result.IsFailure)
            return ApiNotFound(result.Error.Message);

        var detail = result.Value;
        // A caller without write permission still sees the messages, but the composer is reported
        // as unable to send; see ClampComposerAsync.
        var schema = await ClampComposerAsync(screen.Descriptor, detail.Schema, cancellationToken);
        return ApiOk(
            new MobileThreadResult(schema, detail.Messages, detail.HasMore, detail.UnreadCount),
            new ApiPageInfo(detail.Page, detail.PageSize, detail.TotalItems));
    }

    // Replying to a conversation requires the screen's write permission.
    // The message travels as a JSON body.
    [HttpPost("{key}/items/{id}/thread")]
    [EnableRateLimiting("zenvavel-mobile-thread-send")]
    [ProducesResponseType(typeof(ApiResponse<MobileThreadMessage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> SendToThread(
        string key,
        string id,
        [FromBody] MobileThreadSend? message,
        CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileThreadScreen thread)
            return ScreenNotFound();

        // The write check comes before body validation, so a caller without rights gets 403 even
        // when the body is malformed.
        if (!await CanWriteAsync(screen.Descriptor, cancellationToken))
            return Refused("اجازهٔ پاسخ‌دادن در این صفحه را ندارید.");

        // A missing body binds to null and a malformed one fails ModelState. Both get the same
        // invalid-body response, and nothing is sent.
        if (message is null || !ModelState.IsValid)
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ پیامی ثبت نشد.");

        var result = await thread.SendAsync(HttpContext.RequestServices, id, message, cancellationToken);
        if (result.IsFailure)
            return ApiValidation(result.Error.Message, null);

        // internal=1 is logged whenever Internal is anything other than false; only an explicit
        // false logs 0.
        await activityLogger.LogAsync(
            "mobile.thread.sent", "MobileScreen", screen.Descriptor.Key,
            $"id={id};internal={(message.Internal != false ? 1 : 0)};via=mobile");

        return ApiOk(result.Value);
    }

    [HttpPost("{key}/items/{id}/thread/read")]
    [EnableRateLimiting("zenvavel-mobile-thread-send")]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> MarkThreadRead(
        string key,
        string id,
        CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileThreadScreen thread)
            return ScreenNotFound();

        // Marking a thread read needs only read access to the screen, not write access. Success
        // returns an envelope with null data.
        var result = await thread.MarkThreadReadAsync(HttpContext.RequestServices, id, cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk<object?>(null);
    }

    /// <summary>
    /// Create and Update share SaveAsync, and a null id is what marks the call as a create.
    /// </summary>
    [HttpPost("{key}/items")]
    [ProducesResponseType(typeof(ApiResponse<MobileRecordView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public Task<IActionResult> Create(
        string key, [FromBody] System.Text.Json.JsonElement payload, CancellationToken cancellationToken)
        => SaveAsync(key, null, payload, cancellationToken);

    [HttpPut("{key}/items/{id}")]
    [ProducesResponseType(typeof(ApiResponse<MobileRecordView>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public Task<IActionResult> Update(
        string key, string id, [FromBody] System.Text.Json.JsonElement payload, CancellationToken cancellationToken)
        => SaveAsync(key, id, payload, cancellationToken);

    /// <summary>
    /// Runs one declared action. The selection travels as the query string
    /// (<c>ids=a,b,c</c>) and the argument values as the JSON body.
    /// </summary>
    [HttpPost("{key}/actions/{actionId}")]
    [EnableRateLimiting("zenvavel-mobile-screen-action")]
    [ProducesResponseType(typeof(ApiResponse<MobileActionOutcome>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Execute(
        string key, string actionId,
        [FromQuery] string? ids,
        [FromBody] System.Text.Json.JsonElement input,
        CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is null)
            return ScreenNotFound();

        // An action this caller may not run answers 404 rather than 403, so
        // the response does not confirm that the action exists.
        var action = screen.Actions.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, actionId, StringComparison.OrdinalIgnoreCase));
        // The route's actionId is matched against the screen's actions ignoring case. An action
        // the caller lacks permission for takes the same path as one that does not exist.
        if (action is null || !await permissions.IsGrantedAsync(action.Permission, cancellationToken))
            return ApiNotFound("عملیات موردنظر در این صفحه وجود ندارد.");

        // Body validation comes after the action check, so an unknown or forbidden action never
        // reveals whether its body parsed.
        if (!ModelState.IsValid)
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ عملیات انجام نشد.");

        // ParseIds splits on commas, trims entries, drops empty ones and keeps duplicates. For
        // example, ids=" a, b,,a" gives [a, b, a], which is three ids.
        var selected = ParseIds(ids);
        // Selection-scoped actions need at least one id; actions with any other scope accept an
        // empty list.
        if (action.Scope == MobileActionScope.Selection && selected.Count == 0)
            return ApiValidation("این عملیات به دست‌کم یک ردیف نیاز دارد.", null);
        // Single-row actions reject more than one id, duplicates included, so ids=a,a is refused
        // as two rows. Zero ids still passes this check.
        if (!action.AllowsMany && selected.Count > 1)
            return ApiValidation("این عملیات هر بار روی یک ردیف انجام می‌شود.", null);

        // The declared action.Id is passed rather than the route value, so the screen sees the
        // registered spelling even when the caller used different letter case.
        var result = await screen.ExecuteAsync(
            HttpContext.RequestServices, action.Id, selected, input, cancellationToken);
        if (result.IsFailure)
            return ApiValidation(result.Error.Message, null);

        // Only the number of selected ids is logged, not the ids themselves.
        await activityLogger.LogAsync(
            "mobile.screen.action", "MobileScreen", screen.Descriptor.Key,
            $"action={action.Id};ids={selected.Count};via=mobile");

        return ApiOk(result.Value);
    }

    // -- Upload ---------------------------------------------------------------
    //
    // An upload runs as a start / chunk / complete sequence; /status reports
    // the bytes received so far and /abort discards the session. Every step
    // requires the screen's write permission.

    [HttpGet("{key}/upload")]
    [ProducesResponseType(typeof(ApiResponse<MobileUploadSchema>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UploadSchema(string key, CancellationToken cancellationToken)
    {
        // ResolveWritableUploadAsync returns null both for a missing screen and for a caller
        // without write rights. UploadRefusal then works out which of 403 or 404 applies.
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        var result = await screen.GetUploadSchemaAsync(HttpContext.RequestServices, cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk(result.Value);
    }

    [HttpPost("{key}/upload/start")]
    [ProducesResponseType(typeof(ApiResponse<MobileUploadTicket>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UploadStart(
        string key, [FromBody] MobileUploadStartRequest? request, CancellationToken cancellationToken)
    {
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        // A null or unparsable start request stops here. File name, size and content type are
        // passed on as sent, and this controller checks no limits on them.
        if (request is null || !ModelState.IsValid)
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ بارگذاری شروع نشد.");

        var result = await screen.BeginUploadAsync(
            HttpContext.RequestServices,
            request.FileName,
            request.TotalBytes,
            request.ContentType,
            cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk(result.Value);
    }

    /// <summary>
    /// The request size limit is lifted here because the raw body is the chunk. The chunk rate
    /// limiter still applies, and this method enforces no size of its own.
    /// </summary>
    [HttpPost("{key}/upload/chunk")]
    [EnableRateLimiting("zenvavel-mobile-upload-chunk")]
    [DisableRequestSizeLimit]
    [ProducesResponseType(typeof(ApiResponse<MobileUploadProgress>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status409Conflict)]
    public async Task<IActionResult> UploadChunk(
        string key, [FromQuery] string? sessionId, [FromQuery] long offset, CancellationToken cancellationToken)
    {
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        // The blank check runs before the body is passed on, so a request without a session id is
        // refused with its body unread. The ! below only silences the nullable warning this check
        // already covers.
        if (string.IsNullOrWhiteSpace(sessionId))
            return ApiValidation("شناسهٔ نشست بارگذاری فرستاده نشد.", null);

        // The request body is appended at the declared offset.
        var result = await screen.AppendChunkAsync(
            HttpContext.RequestServices, sessionId!, offset, Request.Body, cancellationToken);
        // Only the error code's suffix decides the status. A code ending in offset_mismatch yields
        // 409 carrying both code and message, and a client can call /status to learn the received
        // byte count. Any other failure keeps only its message.
        if (result.IsSuccess)
            return ApiOk(result.Value);

        // An offset that does not match the bytes already received is a
        // conflict; every other failure is a validation result.
        return result.Error.Code.EndsWith("offset_mismatch", StringComparison.Ordinal)
            ? Conflict(ApiResponse<object>.Fail(new ApiError(result.Error.Code, result.Error.Message), CurrentCulture))
            : ApiValidation(result.Error.Message, null);
    }

    [HttpGet("{key}/upload/status")]
    [ProducesResponseType(typeof(ApiResponse<MobileUploadProgress>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UploadStatus(string key, [FromQuery] string? sessionId, CancellationToken cancellationToken)
    {
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        if (string.IsNullOrWhiteSpace(sessionId))
            return ApiValidation("شناسهٔ نشست بارگذاری فرستاده نشد.", null);

        // A failed status lookup becomes not-found rather than a validation result.
        var result = await screen.GetUploadStatusAsync(HttpContext.RequestServices, sessionId!, cancellationToken);
        return result.IsFailure
            ? ApiNotFound(result.Error.Message)
            : ApiOk(result.Value);
    }

    [HttpPost("{key}/upload/complete")]
    [EnableRateLimiting("zenvavel-mobile-screen-action")]
    [ProducesResponseType(typeof(ApiResponse<MobileUploadCompletion>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UploadComplete(
        string key,
        [FromQuery] string? sessionId,
        [FromBody] System.Text.Json.JsonElement metadata,
        CancellationToken cancellationToken)
    {
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        if (string.IsNullOrWhiteSpace(sessionId))
            return ApiValidation("شناسهٔ نشست بارگذاری فرستاده نشد.", null);

        // This check runs after the session id check, so a missing id is reported before a
        // malformed metadata body.
        if (!ModelState.IsValid)
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ بارگذاری تکمیل نشد.");

        // The metadata is handed to the screen as an unparsed JsonElement.
        var result = await screen.CompleteUploadAsync(
            HttpContext.RequestServices, sessionId!, metadata, cancellationToken);
        if (result.IsFailure)
            return ApiValidation(result.Error.Message, null);

        // The logged id is the record produced by the completed upload, taken from the completion
        // result.
        await activityLogger.LogAsync(
            "mobile.screen.uploaded", "MobileScreen", screen.Descriptor.Key,
            $"id={result.Value.RecordId};via=mobile");

        return ApiOk(result.Value);
    }

    [HttpPost("{key}/upload/abort")]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UploadAbort(string key, [FromQuery] string? sessionId, CancellationToken cancellationToken)
    {
        var screen = await ResolveWritableUploadAsync(key, cancellationToken);
        if (screen is null)
            return await UploadRefusal(key, cancellationToken);

        if (string.IsNullOrWhiteSpace(sessionId))
            return ApiValidation("شناسهٔ نشست بارگذاری فرستاده نشد.", null);

        // Success returns an envelope with null data.
        var result = await screen.AbortUploadAsync(HttpContext.RequestServices, sessionId!, cancellationToken);
        return result.IsFailure
            ? ApiValidation(result.Error.Message, null)
            : ApiOk<object?>(null);
    }

    [HttpGet("{key}/lookups/{lookupKey}")]
    [ProducesResponseType(typeof(ApiResponse<MobileLookupPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Lookup(
        string key, string lookupKey, [FromQuery] string? term, [FromQuery] int page, CancellationToken cancellationToken)
    {
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileLookupScreen lookup)
            return ScreenNotFound();

        // Lookup search needs only read access. A blank term becomes null, and the page is
        // normalised before the call.
        var result = await lookup.SearchLookupAsync(
            HttpContext.RequestServices,
            lookupKey,
            string.IsNullOrWhiteSpace(term) ? null : term,
            NormalizePage(page),
            cancellationToken);

        // Any lookup failure is answered as not-found, not as a validation result.
        return result.IsFailure
            ? ApiNotFound(result.Error.Message)
            : ApiOk(result.Value);
    }

    // -- helpers ----------------------------------------------------------

    private async Task<IActionResult> SaveAsync(
        string key, string? id, System.Text.Json.JsonElement payload, CancellationToken cancellationToken)
    {
        // The steps run in order: read check, write check, body check, save, log. Nothing is
        // logged unless the save succeeded.
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileRecordScreen record)
            return ScreenNotFound();

        if (!await CanWriteAsync(record.Descriptor, cancellationToken))
            return Refused("اجازهٔ تغییر در این صفحه را ندارید.");

        if (!ModelState.IsValid)
            return ApiInvalidBody("بدنهٔ درخواست خوانده نشد؛ چیزی تغییر نکرد.");

        // The raw JSON payload and the id are handed over unparsed, and the screen returns the
        // saved detail.
        var result = await record.SaveAsync(HttpContext.RequestServices, id, payload, cancellationToken);
        if (result.IsFailure)
            return ApiValidation(result.Error.Message, null);

        var saved = result.Value;
        // The event name depends only on whether an id was supplied to this call.
        await activityLogger.LogAsync(
            id is null ? "mobile.screen.created" : "mobile.screen.updated",
            "MobileScreen", record.Descriptor.Key, $"id={saved.Id};via=mobile");

        // The view is marked writable because the write check above already passed.
        return ApiOk(ToView(saved, canWrite: true));
    }

    private async Task<IMobileScreen?> ResolveAsync(string key, CancellationToken cancellationToken)
    {
        // A null result means either there is no screen for the key or the caller lacks its read
        // permission. Every caller maps both cases to the same 404.
        var screen = registry.Find(key);
        return screen is not null &&
               await permissions.IsGrantedAsync(screen.Descriptor.ReadPermission, cancellationToken)
            ? screen
            : null;
    }

    private async Task<IMobileUploadScreen?> ResolveWritableUploadAsync(string key, CancellationToken cancellationToken)
    {
        // Read access, the upload capability and write access must all hold. Any miss returns null
        // without saying which one failed.
        var screen = await ResolveAsync(key, cancellationToken);
        if (screen is not IMobileUploadScreen upload)
            return null;

        return await CanWriteAsync(upload.Descriptor, cancellationToken) ? upload : null;
    }

    /// <summary>
    /// Runs ResolveAsync and CanWriteAsync a second time to tell the two null cases apart, so every
    /// refused upload call repeats its permission checks.
    /// </summary>
    private async Task<IActionResult> UploadRefusal(string key, CancellationToken cancellationToken)
    {
        // A readable upload screen whose caller cannot write is a 403; an
        // unknown or read-blocked key stays a 404.
        return await ResolveAsync(key, cancellationToken) is IMobileUploadScreen upload
               && !await CanWriteAsync(upload.Descriptor, cancellationToken)
            ? Refused("اجازهٔ بارگذاری در این صفحه را ندارید.")
            : ScreenNotFound();
    }

    private async Task<bool> CanWriteAsync(MobileScreenDescriptor descriptor, CancellationToken cancellationToken)
    {
        // A descriptor with no WritePermission is never writable, and no permission call is made
        // for it.
        return descriptor.WritePermission is { } permission &&
               await permissions.IsGrantedAsync(permission, cancellationToken);
    }

    /// <summary>
    /// A caller who cannot write to this screen cannot reply, so a schema
    /// that advertises a sendable composer is brought to what is actually possible.
    /// </summary>
    private async Task<MobileThreadSchema> ClampComposerAsync(
        MobileScreenDescriptor descriptor,
        MobileThreadSchema schema,
        CancellationToken cancellationToken)
    {
        // A composer that already cannot send is returned unchanged without a permission check.
        // Only a sendable composer seen by a caller without write rights is changed.
        if (!schema.Composer.CanSend || await CanWriteAsync(descriptor, cancellationToken))
            return schema;

        // Nested with-expressions copy the schema and the composer. Any DisabledReason the screen
        // set is kept, and the fixed refusal text is used only when none was given.
        return schema with
        {
            Composer = schema.Composer with
            {
                CanSend = false,
                DisabledReason = schema.Composer.DisabledReason ?? "اجازهٔ پاسخ‌دادن در این صفحه را ندارید."
            }
        };
    }

    private async Task<IReadOnlyList<MobileScreenActionView>> VisibleActionsAsync(
        IMobileScreen screen, CancellationToken cancellationToken)
    {
        // Actions are sorted by Order before filtering, and because OrderBy is stable, equal
        // orders keep their declared sequence. Each action is checked against the same permission
        // Execute checks, so the listed actions are exactly those Execute lets past its permission
        // check.
        var visible = new List<MobileScreenActionView>();
        foreach (var action in screen.Actions.OrderBy(item => item.Order))
        {
            if (!await permissions.IsGrantedAsync(action.Permission, cancellationToken))
                continue;

            visible.Add(new MobileScreenActionView(
                action.Id, action.Title, action.Description, action.Icon,
                action.Scope, action.AllowsMany, action.Destructive, action.ConfirmMessage,
                action.RefreshesData, action.Fields));
        }

        return visible;
    }

    private static IReadOnlyList<string> KindsOf(IMobileScreen screen)
    {
        // Kinds are added in a fixed order, and a screen may implement several capability
        // interfaces. A screen that is both a collection and a record reports [collection,
        // record].
        var kinds = new List<string>(5);
        if (screen is IMobileDashboardScreen)
            kinds.Add("dashboard");
        if (screen is IMobileCollectionScreen)
            kinds.Add("collection");
        if (screen is IMobileRecordScreen)
            kinds.Add("record");
        if (screen is IMobileLookupScreen)
            kinds.Add("lookup");
        if (screen is IMobileUploadScreen)
            kinds.Add("upload");
        if (screen is IMobileMediaScreen)
            kinds.Add("media");
        if (screen is IMobileThreadScreen)
            kinds.Add("thread");
        return kinds;
    }

    /// <summary>
    /// Used only after a record has been fetched or saved; the caller decides canWrite.
    /// </summary>
    private static MobileRecordView ToView(MobileRecordDetail record, bool canWrite)
        => new(record.Id, record.Title, record.Subtitle, canWrite,
            record.Schema, record.Values, record.Labels);

    /// <summary>
    /// Returns an empty list for null or blank input, so Execute can test Count alone.
    /// </summary>
    private static IReadOnlyList<string> ParseIds(string? ids)
        => string.IsNullOrWhiteSpace(ids)
            ? Array.Empty<string>()
            : [.. ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>
    /// One response covers unknown keys, unreadable screens and screens lacking the route's
    /// capability.
    /// </summary>
    private NotFoundObjectResult ScreenNotFound()
        => ApiNotFound("صفحهٔ موردنظر یافت نشد.");

    /// <summary>
    /// Builds the 403 directly, using the error code "forbidden" and the current culture.
    /// </summary>
    private ObjectResult Refused(string message)
        => StatusCode(StatusCodes.Status403Forbidden,
            ApiResponse<object>.Fail(new ApiError("forbidden", message), CurrentCulture));

    /// <summary>
    /// Names that Items treats as paging, search and sort controls rather than filters. New does
    /// not consult this set.
    /// </summary>
    private static readonly HashSet<string> ReservedQueryKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "page",
        "search",
        "sort"
    };
}
