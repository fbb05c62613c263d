/*
 * Serves the admin pages for the SMS blocklist, all behind the sms.blocklist.manage permission. A
 * GET renders a searched list, and two POST actions add or remove numbers and answer with AJAX
 * success or failure messages. Every change goes through SmsBlocklistService first, and an
 * activity entry is logged only after the service reports success.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Web.Mvc;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Sms.Domain;
using Zenvavel.Platform.Features.Sms.Models;
using Zenvavel.Platform.Features.Sms.Services;

namespace Zenvavel.Platform.Features.Sms.Controllers;

// فهرست شماره‌های مسدود برای ارسال: نمایش فهرست با جست‌وجو، افزودن یک یا چند
// شماره (جداشده با خط، ویرگول یا نقطه‌ویرگول) و حذف هر شماره با ثبت ممیزی.
[Area("Admin")]
[Route("admin/sms/blocked")]
[RequirePermission("sms.blocklist.manage")]
public sealed class SmsBlocklistController : Controller
{
    private readonly SmsBlocklistService blocklist;
    private readonly IActivityLogger activityLogger;

    public SmsBlocklistController(SmsBlocklistService blocklist, IActivityLogger activityLogger)
    {
        this.blocklist = blocklist;
        this.activityLogger = activityLogger;
    }

    [HttpGet("")]
    public async Task<IActionResult> Index([FromQuery] string? search, CancellationToken cancellationToken)
    {
        // Fetches at most 200 entries matching search. Total below comes from CountAsync, which is
        // not given search, so it is not narrowed by the filter and can be larger than the rows
        // shown.
        var entries = await blocklist.ListAsync(search, 200, cancellationToken).ConfigureAwait(false);
        var model = new SmsBlocklistModel
        {
            Search = search,
            Entries = entries,
            Total = await blocklist.CountAsync(cancellationToken).ConfigureAwait(false),
        };
        return View(model);
    }

    [HttpPost("add")]
    public async Task<IActionResult> Add(
        [FromForm] string? numbers,
        [FromForm] int reason,
        [FromForm] string? note,
        CancellationToken cancellationToken)
    {
        // A form value not defined in SmsBlockReason, including a missing field that binds to 0,
        // falls back to default, the enum's zero value, instead of being passed on as an unnamed
        // number.
        var parsed = Enum.IsDefined(typeof(SmsBlockReason), reason) ? (SmsBlockReason)reason : default;

        // Entries are added with the source "admin". The messages below treat added.Value as how
        // many numbers were newly added.
        var added = await blocklist.AddAsync(SplitLines(numbers), parsed, "admin", note, cancellationToken).ConfigureAwait(false);
        if (added.IsFailure)
        {
            return this.AjaxFailure(added.Error.Message);
        }

        // No entity id is logged because one request can add several numbers. The detail records
        // the count and the resolved reason.
        await activityLogger.LogAsync("sms.blocklist_added", "SmsBlockedNumber", null, $"{added.Value} number(s), reason={parsed}", cancellationToken).ConfigureAwait(false);
        // A count of 0 gives the "all were already listed" message. Any other count, for example
        // 12, is shown in Persian digits.
        return this.AjaxSuccess(added.Value == 0
            ? "همهٔ شماره‌ها از قبل در فهرست بودند."
            : $"{PersianDate.ToPersianDigits(added.Value.ToString())} شماره به فهرست اضافه شد.");
    }

    [HttpPost("{id:guid}/remove")]
    public async Task<IActionResult> Remove(Guid id, CancellationToken cancellationToken)
    {
        var removed = await blocklist.RemoveAsync(id, cancellationToken).ConfigureAwait(false);
        if (removed.IsFailure)
        {
            return this.AjaxFailure(removed.Error.Message);
        }

        // The removed entry's id is logged as text, and only after RemoveAsync succeeded.
        await activityLogger.LogAsync("sms.blocklist_removed", "SmsBlockedNumber", id.ToString(), null, cancellationToken).ConfigureAwait(false);
        return this.AjaxSuccess("شماره از فهرست حذف شد.");
    }

    /// <summary>
    /// Splits on newline, carriage return, comma, semicolon, tab and the Arabic comma, then trims
    /// each piece and drops empty ones. For example "0912, 0935;\r\n\r\n" yields two entries, and
    /// null yields none.
    /// </summary>
    private static IEnumerable<string> SplitLines(string? value)
        => (value ?? string.Empty).Split(['\n', '\r', ',', ';', '\t', '،'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
