/*
 * Admin pages for site transfers. On the receiving side an operator issues and revokes connection
 * grants through TransferGrantService, and on the sending side starts a transfer through
 * TransferSendService. Both sides list recent sessions read directly from PlatformDbContext. Issue
 * follows post-redirect-get and hands its result to Index through TempData, while Revoke, Send and
 * Status answer with AJAX success or failure payloads. The grant and send actions write to the
 * activity log only after their service reports success.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.SiteTransfer.Domain;
using Zenvavel.Platform.Features.SiteTransfer.Models;
using Zenvavel.Platform.Features.SiteTransfer.Services;
using Zenvavel.Framework.Web.Security.Authorization;
using Zenvavel.Framework.Web.Mvc;
using System.Security.Claims;

namespace Zenvavel.Platform.Features.SiteTransfer.Controllers
{
    /// <summary>
    /// Admin screens for connecting two sites and sending a backup package between them.
    ///
    /// The flow: the operator issues a connection code on the site that should RECEIVE, types that
    /// code into the site that should SEND together with the receiving site's address, and starts
    /// the transfer. The progress of each transfer can be polled from this page.
    /// </summary>
    [Area("Admin")]
    [Route("admin/transfers")]
    [RequirePermission("admin.transfers.view")]
    public sealed class SiteTransferController : Controller
    {
        private readonly PlatformDbContext _dbContext;
        private readonly TransferGrantService _grants;
        private readonly TransferSendService _send;
        private readonly IActivityLogger _activityLogger;

        public SiteTransferController(
            PlatformDbContext dbContext,
            TransferGrantService grants,
            TransferSendService send,
            IActivityLogger activityLogger)
        {
            _dbContext = dbContext;
            _grants = grants;
            _send = send;
            _activityLogger = activityLogger;
        }

        [HttpGet("")]
        public async Task<IActionResult> Index(CancellationToken cancellationToken)
        {
            // Passing null lets BuildAsync fall back to the code that Issue left in TempData, so
            // the code appears on the first page load after that redirect.
            var model = await BuildAsync(null, cancellationToken).ConfigureAwait(false);
            return View(model);
        }

        [HttpPost("grants")]
        [RequirePermission("admin.transfers.receive")]
        public async Task<IActionResult> Issue([FromForm] IssueGrantRequest request, CancellationToken cancellationToken)
        {
            // The issuer id comes from the NameIdentifier claim and is null when that claim is
            // absent or is not a GUID.
            var issued = await _grants.IssueAsync(request, CurrentUserId(), cancellationToken).ConfigureAwait(false);

            if (issued.IsFailure)
            {
                // The error goes into TempData because the browser's next view is the redirected
                // Index page, not this response.
                TempData["Error"] = issued.Error.Message;
                return RedirectToAction(nameof(Index));
            }

            // The entry records the new grant's id and its name, and it is written only when
            // issuing has succeeded.
            await _activityLogger.LogAsync("system.transfer.grant_issued", "TransferGrant",
                issued.Value.Grant.Id.ToString(), issued.Value.Grant.Name, cancellationToken).ConfigureAwait(false);

            // The plain code exists only in TempData. Reading it in BuildAsync marks it for
            // deletion, so a later reload of Index no longer shows it, as the success message
            // warns.
            TempData["IssuedCode"] = issued.Value.Code;
            TempData["Success"] = "کد اتصال ساخته شد. همین حالا کپی‌اش کنید — دوباره نمایش داده نمی‌شود.";

            return RedirectToAction(nameof(Index));
        }

        [HttpPost("grants/{id:guid}/revoke")]
        [RequirePermission("admin.transfers.receive")]
        public async Task<IActionResult> Revoke(Guid id, CancellationToken cancellationToken)
        {
            // On failure the AJAX failure is returned at once and nothing is written to the
            // activity log.
            var result = await _grants.RevokeAsync(id, cancellationToken).ConfigureAwait(false);

            if (result.IsFailure)
                return this.AjaxFailure(result.Error.Message);

            await _activityLogger.LogAsync("system.transfer.grant_revoked", "TransferGrant", id.ToString(),
                cancellationToken: cancellationToken).ConfigureAwait(false);

            return this.AjaxSuccess("اتصال لغو شد.");
        }

        [HttpPost("send")]
        [RequirePermission("admin.transfers.send")]
        public async Task<IActionResult> Send([FromForm] StartSendRequest request, CancellationToken cancellationToken)
        {
            // Unlike Issue, which records a parsed user id, this records the sender by
            // User.Identity?.Name, which may be null. On success the service returns the new
            // session id, which is sent back to the page.
            var started = await _send.StartAsync(request, User.Identity?.Name, cancellationToken).ConfigureAwait(false);

            if (started.IsFailure)
                return this.AjaxFailure(started.Error.Message);

            // The entry is keyed by the session id, with the remote URL from the form as its
            // detail.
            await _activityLogger.LogAsync("system.transfer.send_started", "TransferSession", started.Value.ToString(),
                request.RemoteUrl, cancellationToken).ConfigureAwait(false);

            return this.AjaxSuccess("انتقال آغاز شد. ساخت بسته و ارسال در پس‌زمینه انجام می‌شود.",
                new { sessionId = started.Value });
        }

        [HttpGet("{id:guid}/status")]
        public async Task<IActionResult> Status(Guid id, CancellationToken cancellationToken)
        {
            // The row is read without tracking because it is only projected to JSON. An unknown id
            // gets an AJAX failure, not a 404.
            var session = await _dbContext.Set<TransferSession>().AsNoTracking()
                .FirstOrDefaultAsync(candidate => candidate.Id == id, cancellationToken).ConfigureAwait(false);

            if (session is null)
                return this.AjaxFailure("این انتقال پیدا نشد.");

            // The message is empty because only the data matters here; terminal is the session's
            // own IsTerminal value, copied as is.
            return this.AjaxSuccess(string.Empty, new
            {
                status = session.Status.ToString(),
                received = session.ReceivedBytes,
                total = session.TotalBytes,
                error = session.ErrorMessage,
                backup = session.BackupRecordId,
                terminal = session.IsTerminal
            });
        }

        private async Task<SiteTransferViewModel> BuildAsync(string? issuedCode, CancellationToken cancellationToken)
        {
            // Only the 50 most recently started sessions are loaded, newest first, so older
            // sessions do not appear on the page.
            var sessions = await _dbContext.Set<TransferSession>()
                .AsNoTracking()
                .OrderByDescending(session => session.StartedOnUtc)
                .Take(50)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // The grant and segment lookups are awaited one after the other. An explicit
            // issuedCode takes precedence over TempData, and Index always passes null.
            var model = new SiteTransferViewModel
            {
                Grants = await _grants.ListAsync(cancellationToken).ConfigureAwait(false),
                Segments = await _send.SegmentsAsync(cancellationToken).ConfigureAwait(false),
                IssuedCode = issuedCode ?? TempData["IssuedCode"] as string
            };

            // Entities are mapped to list items in memory after loading, field by field, so a new
            // session column reaches the page only if it is also copied here.
            model.Sessions = sessions
                .Select(session => new SessionListItem
                {
                    Id = session.Id,
                    Direction = session.Direction,
                    Status = session.Status,
                    RemoteHost = session.RemoteHost,
                    FileName = session.FileName,
                    TotalBytes = session.TotalBytes,
                    ReceivedBytes = session.ReceivedBytes,
                    Segments = session.Segments,
                    ErrorMessage = session.ErrorMessage,
                    BackupRecordId = session.BackupRecordId,
                    StartedBy = session.StartedBy,
                    StartedOnUtc = session.StartedOnUtc,
                    CompletedOnUtc = session.CompletedOnUtc
                })
                .ToList();

            return model;
        }

        private Guid? CurrentUserId()
        {
            // The result is null both when the claim is missing and when its value is not a GUID,
            // for example a numeric id such as "42".
            var raw = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return Guid.TryParse(raw, out var userId) ? userId : null;
        }
    }
}
