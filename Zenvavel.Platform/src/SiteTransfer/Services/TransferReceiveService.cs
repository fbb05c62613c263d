using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Services;
using Zenvavel.Platform.Features.SiteTransfer.Domain;
using Zenvavel.Platform.Features.SiteTransfer.Models;

namespace Zenvavel.Platform.Features.SiteTransfer.Services;

/// <summary>
/// The receiving site's end of a transfer session. The grant is redeemed and
/// its session row is made before any byte of the backup is accepted; chunks
/// are then appended in order, and the finished archive is checked and
/// registered as a local backup.
/// </summary>
public sealed class TransferReceiveService(
    PlatformDbContext dbContext,
    TransferGrantService grants,
    BackupEngine engine,
    LocalBackupStore store,
    ISettingsSecretProtector secretProtector,
    IActivityLogger activityLogger,
    TimeProvider clock,
    ILogger<TransferReceiveService> logger)
{
    private static readonly Error Unauthorized = new("transfer.unauthorized", "این نشست معتبر نیست.");

    /// <summary>
    /// Authenticates the code, opens the session and returns how far the bytes
    /// already are — the answer the sender starts from. A running session
    /// already opened with the same code is resumed instead of redeeming the
    /// code again.
    /// </summary>
    public async Task<Result<TransferHelloResponse>> HelloAsync(
        TransferHelloRequest request,
        string peerIp,
        string host,
        string version,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Resume is tried first because a redeemed code cannot be redeemed again; a sender
        // reconnecting with the same code would otherwise be refused.
        var resumed = await ResumeAsync(request, host, version, cancellationToken).ConfigureAwait(false);
        if (resumed is not null)
        {
            return resumed;
        }

        var granted = await grants.RedeemAsync(request.Code, request.Host, peerIp, cancellationToken).ConfigureAwait(false);
        if (granted.IsFailure)
        {
            return Result.Failure<TransferHelloResponse>(granted.Error);
        }

        var grant = granted.Value;
        // A size of zero or less is refused along with one above the grant's cap, so every open
        // session expects at least one byte.
        if (request.TotalBytes <= 0 || request.TotalBytes > grant.MaxBytes)
        {
            return Result.Failure<TransferHelloResponse>(new Error(
                "transfer.too_large",
                $"اندازهٔ اعلام‌شده ({Megabytes(request.TotalBytes)}) از سقف این اتصال " +
                $"({Megabytes(grant.MaxBytes)}) بیشتر است."));
        }

        // Before any byte moves, so a refused segment costs the sender nothing.
        var refused = Refused(grant.Segments(), request.Segments);
        if (refused is not null && refused.Count > 0)
        {
            return Result.Failure<TransferHelloResponse>(new Error(
                "transfer.segment_refused",
                "این اتصال بخش‌های «" + string.Join("، ", refused) + "» را نمی‌پذیرد."));
        }

        var free = store.CheckFreeSpace(request.TotalBytes);
        if (free.IsFailure)
        {
            return Result.Failure<TransferHelloResponse>(free.Error);
        }

        var now = clock.GetUtcNow();
        var session = new TransferSession
        {
            Direction = TransferDirection.Receive,
            Status = TransferStatus.Running,
            GrantId = grant.Id,
            RemoteHost = request.Host,
            FileName = BuildFileName(),
            TotalBytes = request.TotalBytes,
            Sha256 = request.Sha256?.ToLowerInvariant(),
            Segments = string.Join(',', request.Segments),
            StartedBy = request.Host,
            StartedOnUtc = now,
            LastActivityUtc = now,
        };

        // The session holds the key so every later request can be verified
        // without the code. It is sealed at rest.
        session.ProtectedSessionKey = secretProtector.Protect(
            TransferProtocol.DeriveSessionKey(request.Code, session.Id));

        dbContext.Set<TransferSession>().Add(session);
        // The grant points at its session in the same save, which is what lets ResumeAsync find
        // this session from the code later.
        grant.SessionId = session.Id;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The scratch directory is made only after the row is saved; AcceptChunkAsync creates it
        // again, so a lost directory does not stop the transfer.
        Scratch(session.Id).Directory?.Create();

        await activityLogger.LogAsync(
            "system.transfer.opened", "TransferSession", session.Id.ToString(),
            request.Host, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Transfer session {Session} opened by {Host} for {Bytes} bytes.",
            session.Id, request.Host, request.TotalBytes);

        // A fresh session always starts at offset zero; only a resumed one reports held bytes.
        return Result.Success(new TransferHelloResponse
        {
            SessionId = session.Id,
            Offset = 0,
            ChunkBytes = 4194304,
            Host = host,
            Version = version,
        });
    }

    /// <summary>
    /// Appends a chunk at the offset the receiver said it held. A chunk at an
    /// offset already held means the sender lost the answer: the current
    /// count is repeated and nothing is appended twice. A chunk beyond the
    /// held offset, or one that would overrun the announced size, is refused.
    /// </summary>
    public async Task<Result<long>> AcceptChunkAsync(
        Guid sessionId,
        string presentedSignature,
        long timestamp,
        long offset,
        byte[] body,
        string path,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(body);

        var session = await dbContext.Set<TransferSession>()
            .FirstOrDefaultAsync(candidate => candidate.Id == sessionId, cancellationToken)
            .ConfigureAwait(false);

        if (session is null || session.Direction != TransferDirection.Receive)
        {
            return Result.Failure<long>(Unauthorized);
        }

        // Verification runs before the status check, so an unsigned caller learns nothing about
        // whether the session is still running.
        var verified = Verify(session, presentedSignature, timestamp, offset, body, path);
        if (verified.IsFailure)
        {
            return Result.Failure<long>(verified.Error);
        }

        if (session.Status != TransferStatus.Running)
        {
            return Result.Failure<long>(new Error(
                "transfer.not_running", "این انتقال دیگر در حال اجرا نیست."));
        }

        // An offset below the held count means the sender lost the previous answer; returning the
        // held count without writing keeps the chunk from being appended twice.
        if (offset < session.ReceivedBytes)
        {
            return Result.Success(session.ReceivedBytes);
        }

        // A gap is refused rather than padded, so the scratch file stays a byte-exact prefix of
        // the announced archive.
        if (offset > session.ReceivedBytes)
        {
            return Result.Failure<long>(new Error(
                "transfer.offset_gap",
                $"این تکه از جای درست شروع نمی‌شود؛ ادامه باید از بایت {session.ReceivedBytes} باشد."));
        }

        // Checked before the write so the scratch file never grows past TotalBytes; with 10 of 12
        // bytes held, a 3-byte chunk is refused.
        if (session.ReceivedBytes + body.Length > session.TotalBytes)
        {
            return Result.Failure<long>(new Error(
                "transfer.overrun", "حجم دریافتی از اندازهٔ اعلام‌شده بیشتر شد."));
        }

        var scratch = Scratch(sessionId);
        scratch.Directory?.Create();
        await using (var file = new FileStream(
            scratch.FullName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None,
            131072, useAsync: true))
        {
            // Bytes written past the held count by an earlier attempt that did not save are cut off.
            file.SetLength(session.ReceivedBytes);
            file.Position = session.ReceivedBytes;
            await file.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await file.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // The counter moves only after the bytes are flushed, so a failure between write and save
        // leaves the file longer than ReceivedBytes.
        session.ReceivedBytes += body.Length;
        session.LastActivityUtc = clock.GetUtcNow();
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(session.ReceivedBytes);
    }

    /// <summary>
    /// The end of the stream: the file must be the size it was promised to
    /// be, its hash must be the one the sender announced, and the archive must
    /// open and hold only segments the grant accepts.
    /// </summary>
    public async Task<Result<Guid>> CommitAsync(
        Guid sessionId,
        string presentedSignature,
        long timestamp,
        string path,
        CancellationToken cancellationToken)
    {
        var session = await dbContext.Set<TransferSession>()
            .FirstOrDefaultAsync(candidate => candidate.Id == sessionId, cancellationToken)
            .ConfigureAwait(false);

        if (session is null || session.Direction != TransferDirection.Receive)
        {
            return Result.Failure<Guid>(Unauthorized);
        }

        // The commit carries no body; it is signed over an empty body at the held offset, so a
        // signature made for any chunk does not verify here.
        var verified = Verify(session, presentedSignature, timestamp, session.ReceivedBytes, [], path);
        if (verified.IsFailure)
        {
            return Result.Failure<Guid>(verified.Error);
        }

        var scratch = Scratch(sessionId);
        if (session.ReceivedBytes != session.TotalBytes || !scratch.Exists)
        {
            return await FailAsync(session, new Error(
                "transfer.incomplete",
                $"انتقال ناتمام است: {session.ReceivedBytes} از {session.TotalBytes} بایت رسیده."),
                cancellationToken).ConfigureAwait(false);
        }

        // A session opened without an announced hash skips this check, leaving the size and the
        // archive's own contents as the only tests.
        if (!string.IsNullOrWhiteSpace(session.Sha256))
        {
            var actual = await HashFileAsync(scratch.FullName, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actual, session.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return await FailAsync(session, new Error(
                    "transfer.hash_mismatch",
                    "بستهٔ رسیده با اثر انگشتی که فرستنده اعلام کرده بود یکی نیست."),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        var opened = BackupArchiveReader.Open(scratch.FullName);
        if (opened.IsFailure)
        {
            return await FailAsync(session, opened.Error, cancellationToken).ConfigureAwait(false);
        }

        BackupManifest manifest;
        using (var archive = opened.Value)
        {
            manifest = archive.Manifest;
        }

        // The grant's segments are checked again against what the archive
        // actually holds, not only against what the hello announced.
        if (session.GrantId is { } grantId)
        {
            var grant = await dbContext.Set<TransferGrant>()
                .FirstOrDefaultAsync(candidate => candidate.Id == grantId, cancellationToken)
                .ConfigureAwait(false);

            var allowed = grant?.Segments() ?? [];
            var requested = manifest.Segments.Select(segment => segment.Id)
                .ToList();
            var refused = Refused(allowed, requested);

            if (refused is { Count: > 0 })
            {
                return await FailAsync(session, new Error(
                    "transfer.segment_refused",
                    "بستهٔ رسیده بخش‌های «" + string.Join("، ", refused) + "» را دارد که این اتصال نمی‌پذیرد."),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        var fileName = session.FileName ?? BuildFileName();
        var final = store.ResolvePath(fileName);
        if (final.IsFailure)
        {
            return await FailAsync(session, final.Error, cancellationToken).ConfigureAwait(false);
        }

        // The archive is moved into the store before it is registered.
        store.EnsureRoot();
        // Moved before ImportAsync, which is given the size read from the moved file; if the
        // import throws, the file stays in the store while the session stays Running until swept.
        File.Move(scratch.FullName, final.Value);

        var record = await engine.ImportAsync(
            fileName,
            manifest,
            new FileInfo(final.Value).Length,
            importedBy: string.IsNullOrEmpty(session.RemoteHost) ? "انتقال از سایت دیگر" : "انتقال از " + session.RemoteHost,
            cancellationToken).ConfigureAwait(false);

        session.Status = TransferStatus.Completed;
        session.BackupRecordId = record.Id;
        session.CompletedOnUtc = clock.GetUtcNow();
        session.LastActivityUtc = session.CompletedOnUtc;
        // The stored segment list is replaced with the archive's own, so the record reflects what
        // arrived, not what the hello announced.
        session.Segments = string.Join(',', manifest.Segments.Select(segment => segment.Id));
        // The key is spent with the session — a later request proves nothing.
        session.ProtectedSessionKey = null;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await activityLogger.LogAsync(
            "system.transfer.received", "Backup", record.Id.ToString(),
            fileName, cancellationToken).ConfigureAwait(false);

        logger.LogInformation(
            "Transfer session {Session} committed as backup {Record} ({File}).",
            session.Id, record.Id, fileName);

        return Result.Success(record.Id);
    }

    /// <summary>
    /// The sender's polling target — it asks here after its stream ends, in
    /// case the commit answer was lost in transit.
    /// </summary>
    public async Task<Result<TransferProgressResponse>> ProgressAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await dbContext.Set<TransferSession>()
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == sessionId, cancellationToken)
            .ConfigureAwait(false);

        return session is null
            ? Result.Failure<TransferProgressResponse>(Unauthorized)
            : Result.Success(new TransferProgressResponse
            {
                Status = session.Status.ToString(),
                ReceivedBytes = session.ReceivedBytes,
                TotalBytes = session.TotalBytes,
                BackupRecordId = session.BackupRecordId,
                Error = session.ErrorMessage,
            });
    }

    /// <summary>
    /// Abandons sessions that stopped making progress and removes their
    /// scratch files.
    /// </summary>
    public async Task<int> SweepAsync(CancellationToken cancellationToken)
    {
        // A Running session with no recorded activity counts as stalled whatever its age.
        var cutoff = clock.GetUtcNow() - TransferProtocol.StallWindow;
        var stalled = await dbContext.Set<TransferSession>()
            .Where(session => session.Status == TransferStatus.Running)
            .Where(session => session.LastActivityUtc == null || session.LastActivityUtc < cutoff)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var session in stalled)
        {
            session.Status = TransferStatus.Failed;
            session.ErrorMessage = "انتقال نیمه‌کاره رها شد و پاک‌سازی شد.";
            session.CompletedOnUtc = clock.GetUtcNow();
            // Clearing the key makes every later signed request for this session fail in Verify.
            session.ProtectedSessionKey = null;

            var scratch = Scratch(session.Id);
            if (scratch.Exists)
            {
                // A file that cannot be deleted is logged and left; the session is still marked
                // failed so the sweep does not stop on one file.
                try
                {
                    scratch.Delete();
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning(exception,
                        "Could not remove the scratch file of stalled transfer {Session}.", session.Id);
                }
            }
        }

        // Saving only when something changed avoids a database round trip on idle sweeps.
        if (stalled.Count > 0)
        {
            await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return stalled.Count;
    }

    private Result Verify(
        TransferSession session,
        string presentedSignature,
        long timestamp,
        long offset,
        byte[] body,
        string path)
    {
        var now = clock.GetUtcNow().ToUnixTimeSeconds();
        // A request whose timestamp is more than ClockSkew from this server's clock, in either
        // direction, is refused before the key is unsealed.
        if (Math.Abs(now - timestamp) > TransferProtocol.ClockSkew.TotalSeconds)
        {
            return Result.Failure(new Error(
                "transfer.stale", "زمان درخواست با ساعت این سرور نمی‌خواند؛ ساعت دو سرور را هماهنگ کنید."));
        }

        var key = secretProtector.Unprotect(session.ProtectedSessionKey);
        // A missing or empty key means the session was completed, failed or swept, and is answered
        // the same way as a bad signature.
        if (key is null || key.Length == 0)
        {
            return Result.Failure(Unauthorized);
        }

        var payload = TransferProtocol.CreateCanonicalPayload(
            session.Id, HttpMethods.Post, path, timestamp, offset,
            TransferProtocol.HashBody(body));

        // A missing signature is compared as an empty string, so it fails the comparison instead
        // of throwing.
        return TransferProtocol.SignatureEquals(presentedSignature ?? string.Empty, TransferProtocol.Sign(key, payload))
            ? Result.Success()
            : Result.Failure(Unauthorized);
    }

    /// <summary>
    /// Every failure path here ends the session for good: status Failed and the key cleared, so the
    /// sender must start over with a new grant.
    /// </summary>
    private async Task<Result<Guid>> FailAsync(TransferSession session, Error error, CancellationToken cancellationToken)
    {
        session.Status = TransferStatus.Failed;
        session.ErrorMessage = error.Message;
        session.CompletedOnUtc = clock.GetUtcNow();
        session.ProtectedSessionKey = null;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Failure<Guid>(error);
    }

    /// <summary>
    /// The sending site has lost its acknowledgement and is reconnecting with
    /// the same code. The session is looked up through the grant whose code
    /// hash matches, so a session is only ever reachable through the grant
    /// that redeemed it.
    ///
    /// The row is returned with the offset it actually holds, and that — not
    /// what the sender believed — is where the posting resumes. A session that
    /// has since been completed, refused or swept answers nothing here, and
    /// the request falls through to redemption the way a first attempt does.
    /// </summary>
    private async Task<Result<TransferHelloResponse>?> ResumeAsync(
        TransferHelloRequest request,
        string host,
        string version,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            return null;
        }
        var hash = TransferProtocol.Hash(request.Code);
        var grant = await dbContext.Set<TransferGrant>()
            .FirstOrDefaultAsync(candidate => candidate.CodeHash == hash, cancellationToken)
            .ConfigureAwait(false);
        // A revoked grant, or one never tied to a session, falls through to redemption, where the
        // code is judged afresh.
        if (grant?.SessionId is not { } sessionId || grant.RevokedOnUtc is not null)
        {
            return null;
        }
        var session = await dbContext.Set<TransferSession>()
            .FirstOrDefaultAsync(candidate => candidate.Id == sessionId, cancellationToken)
            .ConfigureAwait(false);
        // Only a Running session is resumed; refreshing its activity time keeps the sweep from
        // taking it while the sender reconnects.
        if (session is null || session.Status != TransferStatus.Running)
        {
            return null;
        }
        session.LastActivityUtc = clock.GetUtcNow();
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The offset comes from the stored count, so the sender resumes from what this side
        // actually holds.
        return Result.Success(new TransferHelloResponse
        {
            SessionId = session.Id,
            Offset = session.ReceivedBytes,
            ChunkBytes = 4194304,
            Host = host,
            Version = version,
        });
    }

    /// <summary>
    /// The requested segments that this grant does not accept. A grant with
    /// no segment list accepts all of them.
    /// </summary>
    private static List<string>? Refused(IReadOnlyList<string> allowed, IEnumerable<string> requested)
        => allowed.Count == 0
            ? []
            : requested.Where(segment => !allowed.Contains(segment, StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The session id names the scratch file, so one session has exactly one partial file and the
    /// sweep can find it from the row alone.
    /// </summary>
    private FileInfo Scratch(Guid sessionId) => new(Path.Combine(store.WorkPath, "transfers", sessionId.ToString("N") + ".part"));

    private static string BuildFileName()
    {
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var token = Guid.CreateVersion7().ToString("N", System.Globalization.CultureInfo.InvariantCulture);
        // The last eight hex digits of a version-7 guid are its random part, keeping names unique
        // within the same second; for example transfer-20250101-120000-1a2b3c4d.pbz.
        return $"transfer-{stamp}-{token[^8..]}.pbz";
    }

    private static string Megabytes(long bytes) => (bytes / 1024d / 1024d).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " MB";

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Lower-case hex matches the lower-cased hash stored at hello; the comparison also ignores
        // case.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
