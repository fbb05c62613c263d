/*
 * Serves the two admin audit pages. The activity page filters by action and a date range, and the
 * entities page filters by entity type, id and action. Each action echoes its raw filter strings
 * into ViewData for the form and renders the paged result from AuditQueryService.
 */
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Web.Guides;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Platform.Features.Audit.Services;

namespace Zenvavel.Platform.Features.Audit.Controllers;

[Area("Admin")]
[Route("admin/audit")]
[RequirePermission("admin.audit.view")]
[Guide("admin.audit.activity")]
public sealed class AuditController : Controller
{
    private readonly AuditQueryService _audit;

    public AuditController(AuditQueryService audit) => _audit = audit;

    [HttpGet("activity")]
    public async Task<IActionResult> Activity([FromQuery] int page = 1, [FromQuery] string? action = null, [FromQuery] string? from = null, [FromQuery] string? to = null)
    {
        // Raw strings go to ViewData so the filter form redisplays exactly what was typed, even
        // when a date fails to parse.
        ViewData["Action"] = action;
        ViewData["From"] = from;
        ViewData["To"] = to;
        return View(await _audit.GetActivityAsync(page, action, ParseDate(from), ParseDate(to), default));
    }

    [HttpGet("entities")]
    public async Task<IActionResult> Entities([FromQuery] int page = 1, [FromQuery] string? entityType = null, [FromQuery] string? entityId = null, [FromQuery] string? action = null)
    {
        ViewData["EntityType"] = entityType;
        ViewData["EntityId"] = entityId;
        ViewData["Action"] = action;
        return View(await _audit.GetEntityAuditAsync(page, entityType, entityId, action, default));
    }

    /// <summary>
    /// Reads a Persian-calendar date and time through PersianDate; missing or unparseable input
    /// yields null rather than an error.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
        => PersianDate.TryParseDateTime(value, out var parsed) ? parsed : null;
}
