/*
 * Receives a site transfer from another site through three POST calls and a progress GET, each
 * handed to TransferReceiveService. Each upload call first checks the transport. Chunk and commit
 * then parse the session, timestamp, offset and signature headers, and pass them to the service
 * together with the body and the fixed route path. A successful service result becomes 200 with
 * its value, and every refusal built in this controller becomes a 422 carrying the error's code
 * and message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Zenvavel.Platform.Features.SiteTransfer.Models;
using Zenvavel.Platform.Features.SiteTransfer.Services;
using Zenvavel.Framework.Core.Updates;
using System.Globalization;

namespace Zenvavel.Platform.Features.SiteTransfer.Api
{
    /// <summary>
    /// Server-to-server endpoints that receive a site transfer. They are anonymous and each
    /// upload request carries a signature.
    ///
    /// Three calls, in order:
    ///   1. hello    — the sending site introduces itself.
    ///   2. chunk    — one slice of the package, tagged with the offset the sender believes we are at.
    ///   3. commit   — the sender is finished.
    /// </summary>
    [ApiController]
    [Route("/api/site-transfer")]
    [AllowAnonymous]
    [IgnoreAntiforgeryToken]
    [EnableRateLimiting("zenvavel-mobile-pairing")]
    public sealed class SiteTransferApiController : ControllerBase
    {
        private readonly TransferReceiveService _receive;
        private readonly ISystemVersionProvider _systemVersion;
        private readonly IHostEnvironment _environment;

        public SiteTransferApiController(
            TransferReceiveService receive,
            ISystemVersionProvider systemVersion,
            IHostEnvironment environment)
        {
            _receive = receive;
            _systemVersion = systemVersion;
            _environment = environment;
        }

        [HttpPost("hello")]
        public async Task<IActionResult> Hello([FromBody] TransferHelloRequest? request, CancellationToken cancellationToken)
        {
            // Checked before anything else, so an insecure request is refused before any request
            // data reaches the service.
            var refused = RequireSecureTransport();
            if (refused is not null)
                return refused;

            // The caller's IP is null when the connection has none, and a missing Host header
            // becomes an empty string. The local system version is passed along with the request.
            var accepted = await _receive.HelloAsync(
                    request,
                    HttpContext.Connection.RemoteIpAddress?.ToString(),
                    Request.Host.Value ?? string.Empty,
                    _systemVersion.CurrentVersion,
                    cancellationToken)
                .ConfigureAwait(false);

            return accepted.IsSuccess
                ? Ok(accepted.Value)
                : Refuse(accepted.Error);
        }

        [HttpPost("chunk")]
        [RequestSizeLimit(4 * 1024 * 1024 + 64 * 1024)]
        public async Task<IActionResult> Chunk(CancellationToken cancellationToken)
        {
            var refused = RequireSecureTransport();
            if (refused is not null)
                return refused;

            // A missing or unparsable header fails the chunk with transfer.bad_headers before the
            // body is read.
            if (!TryReadHeaders(out var sessionId, out var timestamp, out var offset, out var signature))
                return Refuse(new Zenvavel.Framework.Core.Common.Error("transfer.bad_headers", "سرآیندهای این درخواست کامل نیستند."));

            // The whole body is buffered in memory, bounded by the size limit above, and ToArray
            // copies it into the byte array that the service receives.
            using var buffer = new MemoryStream();
            await Request.Body.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);

            // The offset is the position the sender believes the receiver has reached, and the
            // service decides what to do with it. On success the position the service returns is
            // sent back as at.
            var accepted = await _receive.AcceptChunkAsync(
                    sessionId,
                    signature,
                    timestamp,
                    offset,
                    buffer.ToArray(),
                    "/api/site-transfer/chunk",
                    cancellationToken)
                .ConfigureAwait(false);

            return accepted.IsSuccess
                ? Ok(new { at = accepted.Value })
                : Refuse(accepted.Error);
        }

        [HttpPost("commit")]
        public async Task<IActionResult> Commit(CancellationToken cancellationToken)
        {
            var refused = RequireSecureTransport();
            if (refused is not null)
                return refused;

            // The offset is discarded here, but TryReadHeaders still requires X-Transfer-Offset to
            // parse as a long, so a commit sent without that header is refused.
            if (!TryReadHeaders(out var sessionId, out var timestamp, out _, out var signature))
                return Refuse(new Zenvavel.Framework.Core.Common.Error("transfer.bad_headers", "سرآیندهای این درخواست کامل نیستند."));

            var committed = await _receive
                .CommitAsync(sessionId, signature, timestamp, "/api/site-transfer/commit", cancellationToken)
                .ConfigureAwait(false);

            return committed.IsSuccess
                ? Ok(new { sessionId = committed.Value })
                : Refuse(committed.Error);
        }

        /// <summary>Lets the sending site ask how the transfer is going.</summary>
        [HttpGet("session/{id:guid}")]
        public async Task<IActionResult> Session(Guid id, CancellationToken cancellationToken)
        {
            // Unlike the upload calls, this takes no transfer headers and goes straight to the
            // service with the id from the route.
            var progress = await _receive.ProgressAsync(id, cancellationToken).ConfigureAwait(false);

            return progress.IsSuccess
                ? Ok(progress.Value)
                : Refuse(progress.Error);
        }

        /// <summary>
        /// Refuses requests that do not come over https. Local development is the exception.
        /// </summary>
        private IActionResult? RequireSecureTransport()
        {
            // IsDevelopment reads the host environment, so plain http is accepted only when the
            // app runs in the Development environment.
            if (Request.IsHttps || _environment.IsDevelopment())
                return null;

            return Refuse(new Zenvavel.Framework.Core.Common.Error(
                "transfer.insecure", "این مسیر فقط روی https کار می‌کند."));
        }

        private IActionResult Refuse(Zenvavel.Framework.Core.Common.Error error)
        {
            // The JSON body carries only the error's code and message, so a caller tells refusals
            // apart by code and never by status.
            return StatusCode(StatusCodes.Status422UnprocessableEntity, new
            {
                code = error.Code,
                message = error.Message
            });
        }

        private bool TryReadHeaders(out Guid sessionId, out long timestamp, out long offset, out string signature)
        {
            // The outs are preset because the condition below short-circuits. If the session
            // header fails to parse, timestamp and offset are never assigned by TryParse and keep
            // 0.
            sessionId = Guid.Empty;
            timestamp = 0;
            offset = 0;
            // The signature is read before any parsing and only has to be non-blank; judging its
            // content is left to the service.
            signature = Request.Headers["X-Transfer-Signature"].ToString();

            // Checks run in the order session, timestamp, offset, signature. For example, a
            // timestamp of "12.5" fails the invariant-culture integer parse, so the method returns
            // false with offset still 0.
            return Guid.TryParse(Request.Headers["X-Transfer-Session"].ToString(), out sessionId)
                   && long.TryParse(Request.Headers["X-Transfer-Timestamp"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out timestamp)
                   && long.TryParse(Request.Headers["X-Transfer-Offset"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out offset)
                   && !string.IsNullOrWhiteSpace(signature);
        }
    }
}
