/*
 * Lists, filters and deletes stored system log records for administrators. Index first normalises
 * the query-string filters into a SystemLogQuery. It then fetches per-level counts and derives the
 * total from them, and only after that loads the page rows. It also adds categories, storage
 * state, the queue's drop count, the live policy snapshot and retention settings to the view
 * model. Purge and Clear both delete through ISystemLogWriter with a cutoff time, record the
 * removal count in the activity log, and redirect back to Index with a TempData message.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Logging;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Audit.Models;
using Zenvavel.Platform.Features.Audit.Services;

namespace Zenvavel.Platform.Features.Audit.Controllers;

/// <summary>
/// نمایش، جست‌وجو و پاکسازیِ گزارش‌های لاگ پایگاه‌داده.
/// </summary>
[Area("Admin")]
[Route("admin/audit/system")]
[RequirePermission("admin.logs.view")]
[Guide("admin.audit.system")]
public sealed class SystemLogController : Controller
{
    /// <summary>
    /// بیشینهٔ طول متن جست‌وجو؛ مقدار طولانی‌تر بریده می‌شود.
    /// </summary>
    private const int MaxSearchLength = 100;

    private readonly SystemLogQueryService _logs;
    private readonly SystemLogQueue _queue;
    /// <summary>
    /// Supplies the live capture snapshot, meaning the enabled flag and minimum level, alongside
    /// the stored settings read in Index.
    /// </summary>
    private readonly SystemLogPolicy _policy;
    private readonly ISettingsService _settings;
    private readonly IPermissionChecker _permissions;
    private readonly ISystemLogWriter _writer;
    private readonly IActivityLogger _activityLogger;

    public SystemLogController(
        SystemLogQueryService logs,
        SystemLogQueue queue,
        SystemLogPolicy policy,
        ISettingsService settings,
        IPermissionChecker permissions,
        ISystemLogWriter writer,
        IActivityLogger activityLogger)
    {
        _logs = logs;
        _queue = queue;
        _policy = policy;
        _settings = settings;
        _permissions = permissions;
        _writer = writer;
        _activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index(
        [FromQuery] int page = 1,
        [FromQuery] int? level = null,
        [FromQuery] string? search = null,
        [FromQuery] string? category = null,
        [FromQuery] string? from = null,
        [FromQuery] string? to = null,
        CancellationToken cancellationToken = default)
    {
        var query = new SystemLogQuery(
            Page: Math.Max(1, page),
            Level: level is >= (int)LogLevel.Trace and <= (int)LogLevel.Critical ? (LogLevel)level.Value : null,
            Search: Trim(search, MaxSearchLength),
            Category: Trim(category, 256),
            FromUtc: ParseJalali(from),
            ToUtc: ParseJalali(to));

        var counts = await _logs.GetLevelCountsAsync(query, cancellationToken).ConfigureAwait(false);
        // With a level selected, the total is that level's count, or 0 if it is absent; otherwise
        // it is the sum of all level counts, so the counts query also serves as the paging total.
        var total = query.Level is { } level0 ? counts.GetValueOrDefault((int)level0) : counts.Values.Sum();

        // Skips the page query when nothing matches or the requested page starts at or past the
        // total, such as a stale page number after the filters narrowed the results; otherwise the
        // computed total is handed to GetPageAsync.
        var items = total == 0 || (query.Page - 1) * SystemLogQueryService.PageSize >= total
            ? []
            : await _logs.GetPageAsync(query, total, cancellationToken).ConfigureAwait(false);

        var categories = await _logs.GetCategoriesAsync(cancellationToken).ConfigureAwait(false);
        var storage = await _logs.GetStorageStateAsync(cancellationToken).ConfigureAwait(false);
        var logSettings = await _settings.GetAsync<SystemLogSettings>(cancellationToken).ConfigureAwait(false);
        var snapshot = _policy.Current;

        ViewData["From"] = from;
        ViewData["To"] = to;

        return View(new SystemLogListModel
        {
            Query = query,
            Items = items,
            Page = query.Page,
            TotalPages = (int)Math.Ceiling(total / 50d),
            TotalCount = total,
            Counts = counts,
            Categories = categories,
            OldestUtc = storage.OldestUtc,
            StoredCount = storage.Stored,
            DroppedCount = _queue.Dropped,
            MinimumLevel = snapshot.MinimumLevel,
            CaptureEnabled = snapshot.Enabled,
            RetentionDays = logSettings.RetentionDays,
            CanManage = await _permissions.IsGrantedAsync("admin.logs.manage", cancellationToken).ConfigureAwait(false)
        });
    }

    /// <summary>
    /// حذف رکوردهای قدیمی‌تر از بازهٔ نگه‌داری.
    /// </summary>
    [HttpPost("purge")]
    [RequirePermission("admin.logs.manage")]
    public async Task<IActionResult> Purge(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync<SystemLogSettings>(cancellationToken).ConfigureAwait(false);

        // A retention of zero or less means no retention window, so nothing is deleted and the
        // user is told to set one first.
        if (settings.RetentionDays <= 0)
        {
            TempData["Error"] = "بازهٔ نگه‌داری غیرفعال است؛ ابتدا آن را در تنظیمات لاگ مشخص کنید.";

            return RedirectToAction(nameof(Index));
        }

        // The cutoff is now minus the retention window, so RetentionDays 30 gives a cutoff 30 days
        // before the current UTC time.
        var removed = await _writer.PurgeAsync(DateTimeOffset.UtcNow.AddDays(-settings.RetentionDays), cancellationToken).ConfigureAwait(false);

        // CancellationToken.None keeps the audit entry from being skipped if the request is
        // cancelled after the rows are already deleted.
        await _activityLogger.LogAsync("logs.purged", "SystemLog", comment: $"Removed={removed}", cancellationToken: CancellationToken.None).ConfigureAwait(false);

        TempData["Success"] = $"{removed.ToString().ToPersianDigits()} رکورد قدیمی حذف شد.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>پاکسازی کامل همهٔ رکوردهای لاگ.</summary>
    [HttpPost("clear")]
    [RequirePermission("admin.logs.manage")]
    public async Task<IActionResult> Clear(CancellationToken cancellationToken)
    {
        // Using the current time as the cutoff passes the present moment instead of a
        // retention-based date, ignoring RetentionDays entirely.
        var removed = await _writer.PurgeAsync(DateTimeOffset.UtcNow, cancellationToken).ConfigureAwait(false);

        await _activityLogger.LogAsync("logs.cleared", "SystemLog", comment: $"Removed={removed}", cancellationToken: CancellationToken.None).ConfigureAwait(false);

        TempData["Success"] = $"{removed.ToString().ToPersianDigits()} رکورد لاگ حذف شد.";

        return RedirectToAction(nameof(Index));
    }

    /// <summary>
    /// Returns null for null or whitespace input, otherwise the trimmed value cut to at most max
    /// characters; a 150-character search keeps its first 100.
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();

        return value.Length > max ? value[..max] : value;
    }

    private static DateTimeOffset? ParseJalali(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var candidate = value.Trim();

        // A value without a time part gets midnight appended, so a date-only entry is read as the
        // start of that day.
        if (!candidate.Contains(':', StringComparison.Ordinal))
        {
            candidate += " 00:00";
        }

        return PersianDate.TryParseLocal(candidate, out var parsed) ? parsed : null;
    }
}
