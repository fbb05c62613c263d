/*
 * Serves read-only reports of system logs, admin activity and entity changes under
 * api/mobile/reports. Each action checks its query filters in a fixed order and returns the first
 * validation error it finds. It then normalizes the page, queries AuditQueryService or
 * SystemLogQueryService, maps the rows to API item records and returns them with paging info. Logs
 * needs admin.mobile.logs.view, and the other two actions need admin.mobile.reports.view.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Audit.Models;
using Zenvavel.Platform.Features.Audit.Services;

namespace Zenvavel.Platform.Features.Audit.Api;

// ─────────────────────────────────────────────────────────────────────────────
//  گزارش رویدادها و لاگ‌های سیستم
//
//  سه چهره از «آنچه در سامانه رخ داده»:
//    * لاگ سیستم   — استثناها و رویدادهای زمان اجرا
//    * لاگ فعالیت  — تغییر رفتار مدیران
//    * لاگ داده    — تغییر خودکار موجودیت‌ها
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// گزارش رویدادهای سامانه و لاگ‌های سیستم، برای برنامهٔ موبایل مدیریت.
///
/// هر سه بخش فقط‌خوان‌اند و بدون عارضه‌ٔ جانبی هستند.
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/mobile/reports")]
public sealed class ReportsApiController(AuditQueryService audit, SystemLogQueryService logs)
    : ZenvavelApiControllerBase
{
    /// <summary>
    /// Compared with the raw, untrimmed length of every text filter, so 129 characters fail even if
    /// most of them are spaces.
    /// </summary>
    private const int MaxSearchLength = 128;

    // ─── لاگ سیستم ────────────────────────────────────────────────────────

    [HttpGet("logs")]
    [RequirePermission("admin.mobile.logs.view")]
    [ProducesResponseType(typeof(ApiResponse<SystemLogApiPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Logs(
        [FromQuery] int? level,
        [FromQuery] string? category,
        [FromQuery] string? search,
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        // Only LogLevel values 0 (Trace) through 6 (None) pass, so level=7 or -1 returns this
        // error; an absent level skips the check and means all levels.
        if (level is { } phrase && !Enum.IsDefined(typeof(LogLevel), phrase))
        {
            return ApiValidation("سطح لاگ نامعتبر است.", new Dictionary<string, string[]>
            {
                ["level"] = ["مقدار مجاز بین ۰ (Trace) تا ۶ (None) است."],
            });
        }

        // Runs before the length checks, so a reversed range plus an over-long search reports only
        // the range; equal from and to values pass.
        if (Reversed(from, to, out var reversed))
        {
            return reversed;
        }

        if (TooLong(search, nameof(search), out var searchTooLong))
        {
            return searchTooLong;
        }

        if (TooLong(category, nameof(category), out var categoryTooLong))
        {
            return categoryTooLong;
        }

        var pageNumber = NormalizePage(page);
        // Whitespace-only search or category values become null through Trimmed and so act as no
        // filter.
        var query = new SystemLogQuery(pageNumber, (LogLevel?)level, Trimmed(search), Trimmed(category), from, to);

        // Level counts are loaded first because the paging total is derived from them.
        var counts = await logs.GetLevelCountsAsync(query, cancellationToken).ConfigureAwait(false);
        // With a level filter the total is that level's count, otherwise the sum of all counts.
        // For example, counts {2:5, 4:3} give 3 for level 4, 8 with no level, and 0 for level 1.
        var total = query.Level is { } picked ? counts.GetValueOrDefault((int)picked) : counts.Values.Sum();
        var items = await logs.GetPageAsync(query, total, cancellationToken).ConfigureAwait(false);
        // Loaded without the query, so the category list covers all logs and not just the matching
        // ones.
        var categories = await logs.GetCategoriesAsync(cancellationToken).ConfigureAwait(false);

        // Each row keeps its numeric level plus a name from LevelName, which uses the number
        // itself for values outside LogLevel.
        var result = new SystemLogApiPage(
            items.Select(item => new SystemLogApiItem(
                item.Id,
                item.CreatedOnUtc,
                item.Level,
                LevelName(item.Level),
                item.Category,
                item.Summary,
                item.ExceptionType,
                item.RequestPath,
                item.RequestMethod,
                item.UserName,
                item.CorrelationId,
                item.HasDetail)).ToList(),
            counts,
            categories);

        // Paging uses the fixed SystemLogQueryService.PageSize and the total derived from the
        // counts.
        return ApiOk(result, new ApiPageInfo(query.Page, SystemLogQueryService.PageSize, total));
    }

    // ─── لاگ فعالیت ───────────────────────────────────────────────────────

    [HttpGet("activity")]
    [RequirePermission("admin.mobile.reports.view")]
    [ProducesResponseType(typeof(ApiResponse<ActivityApiPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Activity(
        [FromQuery] string? action,
        [FromQuery] DateTimeOffset? from,
        [FromQuery] DateTimeOffset? to,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        if (Reversed(from, to, out var reversed))
        {
            return reversed;
        }

        if (TooLong(action, nameof(action), out var actionTooLong))
        {
            return actionTooLong;
        }

        var pageNumber = NormalizePage(page);
        // Unlike Logs, the service supplies its own page, page size and total count.
        var result = await audit.GetActivityAsync(pageNumber, Trimmed(action), from, to, cancellationToken).ConfigureAwait(false);
        // Action names are loaded without any filter, as the categories are in Logs.
        var actions = await audit.GetActivityActionsAsync(cancellationToken).ConfigureAwait(false);

        var items = result.Items.Select(log => new ActivityApiItem(
            log.Id,
            log.CreatedOnUtc,
            log.Action,
            log.TargetType,
            log.TargetId,
            log.Comment,
            log.UserName,
            log.IpAddress)).ToList();

        // Page info echoes result.Page, the page the service reports, not pageNumber.
        return ApiOk(new ActivityApiPage(items, actions), new ApiPageInfo(result.Page, result.PageSize, result.TotalCount));
    }

    // ─── لاگ داده ─────────────────────────────────────────────────────────

    [HttpGet("entities")]
    [RequirePermission("admin.mobile.reports.view")]
    [ProducesResponseType(typeof(ApiResponse<EntityChangeApiPage>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ApiResponse<object>), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> Entities(
        [FromQuery] string? entityType,
        [FromQuery] string? entityId,
        [FromQuery] string? action,
        [FromQuery] int page = 1,
        CancellationToken cancellationToken = default)
    {
        // Filters are checked in the order entityType, entityId, action, and the first one that is
        // too long ends the request; this endpoint has no date range to check.
        foreach (var (term, field) in new[] { (entityType, nameof(entityType)), (entityId, nameof(entityId)), (action, nameof(action)) })
        {
            if (TooLong(term, field, out var error))
            {
                return error;
            }
        }

        var pageNumber = NormalizePage(page);
        var result = await audit.GetEntityAuditAsync(
            pageNumber,
            Trimmed(entityType),
            Trimmed(entityId),
            Trimmed(action),
            cancellationToken).ConfigureAwait(false);

        // فهرست‌های پالایه روی کل داده‌اند، نه روی صفحهٔ جاری؛ وگرنه با زدن
        // هر پالایه، گزینه‌های دیگر ناپدید می‌شدند.
        var types = await audit.GetEntityTypesAsync(cancellationToken).ConfigureAwait(false);
        var actions = await audit.GetEntityActionsAsync(cancellationToken).ConfigureAwait(false);

        var items = result.Items.Select(log => new EntityChangeApiItem(
            log.Id,
            log.CreatedOnUtc,
            log.EntityType,
            log.EntityId,
            log.Action,
            log.Origin,
            log.Changes,
            log.UserName,
            log.IpAddress)).ToList();

        return ApiOk(new EntityChangeApiPage(items, types, actions), new ApiPageInfo(result.Page, result.PageSize, result.TotalCount));
    }

    /// <summary>
    /// Null, empty or whitespace-only input gives null; otherwise only the ends are trimmed, so "
    /// a b  " becomes "a b".
    /// </summary>
    private static string? Trimmed(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>عنوان یک سطح لاگ.</summary>
    /// <remarks>
    ///  عددهای بیرون بازهٔ شناخته به همان عددشان برمی‌گردند.
    /// </remarks>
    private static string LevelName(int level)
        => Enum.IsDefined(typeof(LogLevel), level)
            ? ((LogLevel)level).ToString()
            : level.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// بازهٔ واژگون را با پیام فارسی برمی‌گرداند؛ وگرنه <c>false</c>.
    /// </summary>
    /// <param name="error">پاسخ آمادهٔ خطای اعتبارسنجی.</param>
    private bool Reversed(DateTimeOffset? from, DateTimeOffset? to, out IActionResult? error)
    {
        // Fires only when both bounds are given; a single open-ended bound or two equal bounds are
        // accepted.
        if (from is { } rangeStart && to is { } rangeEnd && rangeStart > rangeEnd)
        {
            error = ApiValidation("بازهٔ زمانی نامعتبر است.", new Dictionary<string, string[]>
            {
                ["from"] = ["تاریخ شروع نمی‌تواند بعد از تاریخ پایان باشد."],
            });
            return true;
        }

        error = null;
        return false;
    }

    /// <summary>
    /// Returns true with a ready validation result when term exceeds MaxSearchLength; a null term
    /// is never too long.
    /// </summary>
    private bool TooLong(string? term, string field, out IActionResult? error)
    {
        if (term is not null && term.Length > MaxSearchLength)
        {
            // field is the query parameter name taken from nameof at the call site, such as search
            // or entityType.
            error = ApiValidation("مقدار این فیلتر بیش از حد طولانی است.", new Dictionary<string, string[]>
            {
                [field] = [$"حداکثر {MaxSearchLength} نویسه."],
            });
            return true;
        }

        error = null;
        return false;
    }
}
