/*
 * Lists the backup segments a site can transfer and sends a chosen set of them to another site in
 * the background. StartAsync checks the request, saves a pending TransferSession and queues
 * RunAsync. RunAsync captures the segments as a local backup archive, records its size and
 * SHA-256, then delivers it. Delivery starts with a hello handshake that returns a remote session,
 * a resume offset and a chunk size, then posts signed chunks from that offset and ends with a
 * signed commit. The tracked session is saved after each state change and after each chunk, and
 * every outcome ends in a saved final status.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Services;
using Zenvavel.Platform.Features.SiteTransfer.Domain;
using Zenvavel.Platform.Features.SiteTransfer.Models;

namespace Zenvavel.Platform.Features.SiteTransfer.Services;

/// <summary>
/// Builds a transfer capture from the chosen backup segments and delivers it to another site.
/// Delivery is resumable: the destination reports the offset it already holds and sending
/// continues from there.
/// </summary>
public sealed class TransferSendService
{
    /// <summary>Name of the HTTP client used for delivery.</summary>
    public const string HttpClientName = "zenvavel-site-transfer";

    /// <summary>
    /// Segment ids flagged as Recommended in SegmentsAsync. The match ignores case, so "Database"
    /// also counts.
    /// </summary>
    private static readonly string[] RecommendedSegments = ["database", "media", "extensions", "configuration"];

    /// <summary>
    /// One context serves the whole run. The TransferSession loaded in RunAsync stays tracked, so
    /// every SaveAsync call writes whatever status, byte and timestamp fields were changed since
    /// the last save.
    /// </summary>
    private readonly PlatformDbContext dbContext;
    private readonly BackupEngine engine;
    private readonly LocalBackupStore store;
    private readonly IBackupSourceRegistry sources;
    private readonly IBackgroundJobScheduler jobs;
    private readonly ISystemVersionProvider systemVersion;
    private readonly Microsoft.Extensions.Hosting.IHostEnvironment environment;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly IActivityLogger activityLogger;
    private readonly TimeProvider clock;
    private readonly ILogger<TransferSendService> logger;

    public TransferSendService(
        PlatformDbContext dbContext,
        BackupEngine engine,
        LocalBackupStore store,
        IBackupSourceRegistry sources,
        IBackgroundJobScheduler jobs,
        ISystemVersionProvider systemVersion,
        Microsoft.Extensions.Hosting.IHostEnvironment environment,
        IHttpClientFactory httpClientFactory,
        IActivityLogger activityLogger,
        TimeProvider clock,
        ILogger<TransferSendService> logger)
    {
        this.dbContext = dbContext;
        this.engine = engine;
        this.store = store;
        this.sources = sources;
        this.jobs = jobs;
        this.systemVersion = systemVersion;
        this.environment = environment;
        this.httpClientFactory = httpClientFactory;
        this.activityLogger = activityLogger;
        this.clock = clock;
        this.logger = logger;
    }

    /// <summary>
    /// Builds one option per registered source, ordered by the descriptor's Order. A null
    /// BlockedReason means the segment can be picked. Availability is awaited one source at a time,
    /// so a slow check delays the whole list.
    /// </summary>
    public async Task<IReadOnlyList<TransferSegmentOption>> SegmentsAsync(CancellationToken cancellationToken)
    {
        List<TransferSegmentOption> options = [];
        foreach (IBackupSource source in sources.All.OrderBy(candidate => candidate.Descriptor.Order))
        {
            BackupSourceDescriptor descriptor = source.Descriptor;
            string? blocked = null;
            // The application segment is always blocked and its availability is never checked.
            // StartAsync also drops it if a caller sends it anyway.
            if (descriptor.Id == "application")
            {
                blocked = "فایل‌های اجرایی از این مسیر منتقل نمی‌شوند؛ کد از مسیر بروزرسانی می‌رود.";
            }
            else
            {
                // For any other source, a failed availability check blocks the option and shows
                // the source's own error message as the reason.
                Result availability = await source.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
                if (availability.IsFailure)
                {
                    blocked = availability.Error.Message;
                }
            }
            options.Add(new TransferSegmentOption
            {
                Id = descriptor.Id,
                Title = descriptor.Title,
                Icon = descriptor.Icon,
                Description = descriptor.Description,
                Recommended = RecommendedSegments.Contains(descriptor.Id, StringComparer.OrdinalIgnoreCase),
                BlockedReason = blocked
            });
        }
        return options;
    }

    /// <summary>Captures the chosen segments and queues the delivery. Returns the transfer number.</summary>
    public async Task<Result<Guid>> StartAsync(StartSendRequest request, string startedBy, CancellationToken cancellationToken)
    {
        // Checks run in a fixed order: URL shape, then https, then code, then segments. Nothing is
        // saved until all of them pass.
        ArgumentNullException.ThrowIfNull(request);
        // The URL must be absolute with an http or https scheme. A null or blank RemoteUrl fails
        // TryCreate and gets the same error.
        if (!Uri.TryCreate(request.RemoteUrl?.Trim(), UriKind.Absolute, out Uri? remote)
            || (remote.Scheme != Uri.UriSchemeHttp && remote.Scheme != Uri.UriSchemeHttps))
        {
            return Result.Failure<Guid>(new Error("transfer.bad_url", "نشانی سایت مقصد را کامل و با http یا https وارد کنید."));
        }
        // Plain http passes only when the host environment is Development. In every other
        // environment only https is accepted.
        if (remote.Scheme != Uri.UriSchemeHttps && !environment.IsDevelopment())
        {
            return Result.Failure<Guid>(new Error("transfer.insecure", "انتقال فقط روی https انجام می‌شود."));
        }
        if (string.IsNullOrWhiteSpace(request.Code))
        {
            return Result.Failure<Guid>(new Error("transfer.code_required", "کد اتصالی که سایت مقصد داده را وارد کنید."));
        }

        // Removes the application segment and case-insensitive duplicates while keeping the first
        // spelling. A null Segments list counts as empty, and an empty result is refused.
        List<string> selected = (request.Segments ?? [])
            .Where(segment => !string.Equals(segment, "application", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (selected.Count == 0)
        {
            return Result.Failure<Guid>(new Error("transfer.no_segments", "حداقل یک بخش برای انتقال انتخاب کنید."));
        }

        // RemoteUrl keeps only the scheme, host and port, so any path or query the user typed is
        // dropped. DeliverAsync later uses that value as the client's base address.
        TransferSession session = new()
        {
            Direction = TransferDirection.Send,
            Status = TransferStatus.Pending,
            RemoteUrl = remote.GetLeftPart(UriPartial.Authority),
            RemoteHost = remote.Host,
            Segments = string.Join(',', selected),
            StartedBy = startedBy,
            StartedOnUtc = clock.GetUtcNow(),
            LastActivityUtc = clock.GetUtcNow()
        };
        dbContext.Set<TransferSession>().Add(session);
        // Saved before queuing, so the background job can load the session by its Id.
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Copies the request values into locals so the queued closure captures only these values,
        // not the request object.
        string code = request.Code.Trim();
        string? passphrase = request.Passphrase;
        bool excludeLogs = request.ExcludeLogs;
        // The job resolves TransferSendService from the provider the scheduler passes in, rather
        // than reusing this instance, and then runs RunAsync with the job's own token.
        await jobs.EnqueueAsync(
                (provider, jobToken) => provider.GetRequiredService<TransferSendService>()
                    .RunAsync(session.Id, code, selected, passphrase, excludeLogs, jobToken),
                cancellationToken)
            .ConfigureAwait(false);
        return Result.Success(session.Id);
    }

    internal async Task RunAsync(Guid sessionId, string code, IReadOnlyList<string> segments, string? passphrase, bool excludeLogs, CancellationToken cancellationToken)
    {
        // If the session row is missing, the method returns without changing anything.
        TransferSession? session = await dbContext.Set<TransferSession>().FirstOrDefaultAsync(candidate => candidate.Id == sessionId, cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            return;
        }
        // Holds the archive's file name in the local store once the capture succeeds.
        string? capture = null;
        try
        {
            session.Status = TransferStatus.Running;
            await SaveAsync(cancellationToken).ConfigureAwait(false);

            Result<string> captured = await CaptureAsync(segments, passphrase, excludeLogs, cancellationToken).ConfigureAwait(false);
            if (captured.IsFailure)
            {
                await FailAsync(session, captured.Error.Message, cancellationToken).ConfigureAwait(false);
                return;
            }
            capture = captured.Value;

            // Maps the archive name to a full path. Its length and hash must be saved before
            // delivery, because HelloAsync sends FileName, TotalBytes and Sha256 to the
            // destination.
            Result<string> resolved = store.ResolvePath(capture);
            if (resolved.IsFailure)
            {
                await FailAsync(session, resolved.Error.Message, cancellationToken).ConfigureAwait(false);
                return;
            }
            FileInfo file = new(resolved.Value);
            session.FileName = capture;
            session.TotalBytes = file.Length;
            session.Sha256 = await HashFileAsync(file.FullName, cancellationToken).ConfigureAwait(false);
            await SaveAsync(cancellationToken).ConfigureAwait(false);

            Result delivered = await DeliverAsync(session, code, file, cancellationToken).ConfigureAwait(false);
            if (delivered.IsFailure)
            {
                await FailAsync(session, delivered.Error.Message, cancellationToken).ConfigureAwait(false);
                return;
            }

            // The session is marked Completed only after both the chunks and the commit were
            // accepted.
            session.Status = TransferStatus.Completed;
            session.CompletedOnUtc = clock.GetUtcNow();
            session.LastActivityUtc = session.CompletedOnUtc;
            await SaveAsync(cancellationToken).ConfigureAwait(false);
            await activityLogger.LogAsync("system.transfer.sent", "TransferSession", session.Id.ToString(), session.RemoteHost, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Transfer {Session} delivered {Bytes} bytes to {Remote}.", session.Id, session.TotalBytes, session.RemoteUrl);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends as Canceled rather than Failed. CancellationToken.None is used so
            // the save still runs after the job's own token has been canceled.
            session.Status = TransferStatus.Canceled;
            session.CompletedOnUtc = clock.GetUtcNow();
            await SaveAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any other exception is logged and stored as the failure message. The save again uses
            // CancellationToken.None so the final status is always written.
            logger.LogError(exception, "Transfer {Session} failed.", sessionId);
            await FailAsync(session, exception.Message, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private async Task<Result<string>> CaptureAsync(IReadOnlyList<string> segments, string? passphrase, bool excludeLogs, CancellationToken cancellationToken)
    {
        // Builds one selection per segment with an empty options map. Only the database segment
        // gets excludeLogs=true, and only when the caller asked for it.
        List<BackupSegmentSelection> picks = segments
            .Select(segment => new BackupSegmentSelection
            {
                SourceId = segment,
                Options = segment == "database" && excludeLogs
                    ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["excludeLogs"] = "true" }
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            })
            .ToList();

        // runInline finishes the capture before its record is read below; only the Local
        // destination is used because delivery reads the file from the local store.
        Result<Guid> started = await engine.StartAsync(new BackupRequest
            {
                Kind = BackupKind.Transfer,
                Segments = picks,
                Note = "آماده‌سازی برای انتقال به سایت دیگر",
                Passphrase = passphrase,
                Destinations = [BackupDestinationKind.Local]
            },
            "site-transfer",
            cancellationToken,
            runInline: true).ConfigureAwait(false);
        // A failure to start the capture is passed on unchanged. Otherwise the record is looked up
        // to check how the capture ended.
        if (started.IsFailure)
        {
            return Result.Failure<string>(started.Error);
        }
        return await ReadArchiveNameAsync(started.Value, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result<string>> ReadArchiveNameAsync(Guid recordId, CancellationToken cancellationToken)
    {
        // Reads the backup record without tracking it, so the later saves of the transfer session
        // don't touch it.
        Zenvavel.Platform.Features.Backups.Domain.BackupRecord? record = await dbContext.Set<Zenvavel.Platform.Features.Backups.Domain.BackupRecord>()
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == recordId, cancellationToken).ConfigureAwait(false);
        if (record is null)
        {
            return Result.Failure<string>(new Error("transfer.capture_lost", "ردیف پشتیبان ساخته‌شده پیدا نشد."));
        }
        // Only a Completed record yields its file name. Any other status fails, using the record's
        // ErrorMessage or a general message when that is null.
        return record.Status == BackupRunStatus.Completed
            ? Result.Success(record.FileName)
            : Result.Failure<string>(new Error("transfer.capture_failed", record.ErrorMessage ?? "ساخت بستهٔ انتقال ناموفق بود."));
    }

    // ---- delivery ----

    private async Task<Result> DeliverAsync(TransferSession session, string code, FileInfo file, CancellationToken cancellationToken)
    {
        // The base address comes from the stored RemoteUrl, which holds only the authority, so the
        // absolute API paths used below resolve against the site's root.
        HttpClient client = httpClientFactory.CreateClient(HttpClientName);
        client.BaseAddress = new Uri(session.RemoteUrl!, UriKind.Absolute);

        Result<(Guid SessionId, long Offset, int ChunkBytes)> hello = await HelloAsync(client, session, code, cancellationToken).ConfigureAwait(false);
        if (hello.IsFailure)
        {
            return Result.Failure(hello.Error);
        }
        (Guid remoteSession, long offset, int chunkSize) = hello.Value;
        // The signing key is built from the connection code and the session id the destination
        // returned. Chunks and the commit are signed with it, but the hello request is not.
        string key = TransferProtocol.DeriveSessionKey(code, remoteSession);

        // Resume from the offset the destination reported instead of restarting.
        await using FileStream stream = new(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, useAsync: true);
        // Example: the destination reports offset 6 MiB for a 10 MiB file with a 4 MiB chunk size.
        // Reading starts at 6 MiB, one 4 MiB chunk is sent, and offset reaches 10 MiB. If the
        // offset is already at or past the file length, no chunk is sent and the commit follows at
        // once.
        stream.Seek(offset, SeekOrigin.Begin);
        // Guarantees a buffer of at least one byte even if a chunk size of zero or less ever
        // reached here.
        byte[] buffer = new byte[Math.Max(1, chunkSize)];
        while (offset < file.Length)
        {
            // Fills the whole buffer except at the end of the file, where it returns the short
            // remainder. With a 10 MiB file and 4 MiB chunks from offset 0, the reads are 4, 4 and
            // 2 MiB.
            int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
            if (read <= 0)
            {
                // A zero read means the file ended before its recorded length. The loop stops and
                // the commit is sent with the offset reached so far.
                break;
            }
            // Copies exactly the bytes read, so the buffer can be refilled while the chunk that
            // was signed and sent stays unchanged.
            byte[] chunk = buffer.AsMemory(0, read).ToArray();
            Result sent = await SendChunkAsync(client, remoteSession, key, offset, chunk, cancellationToken).ConfigureAwait(false);
            if (sent.IsFailure)
            {
                return Result.Failure(sent.Error);
            }
            offset += read;
            // Progress is saved only after the destination accepts a chunk, so ReceivedBytes never
            // counts bytes that were refused.
            session.ReceivedBytes = offset;
            session.LastActivityUtc = clock.GetUtcNow();
            await SaveAsync(cancellationToken).ConfigureAwait(false);
        }

        return await CommitAsync(client, remoteSession, key, offset, cancellationToken).ConfigureAwait(false);
    }

    private async Task<Result<(Guid SessionId, long Offset, int ChunkBytes)>> HelloAsync(HttpClient client, TransferSession session, string code, CancellationToken cancellationToken)
    {
        // Sends the code in the request body, along with the file's name, size, hash and segment
        // list, so the destination can match a resumed transfer.
        TransferHelloRequest payload = new()
        {
            Code = code,
            Host = environment.ApplicationName,
            Version = systemVersion.CurrentVersion,
            FileName = session.FileName,
            TotalBytes = session.TotalBytes,
            Sha256 = session.Sha256,
            Segments = session.Segments.Split(',', StringSplitOptions.RemoveEmptyEntries)
        };
        using HttpResponseMessage response = await client.PostAsJsonAsync("/api/site-transfer/hello", payload, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return Result.Failure<(Guid, long, int)>(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
        }
        TransferHelloResponse? hello = await response.Content.ReadFromJsonAsync<TransferHelloResponse>(cancellationToken).ConfigureAwait(false);
        // A missing body or an empty session id is treated as an unreadable handshake.
        if (hello is null || hello.SessionId == Guid.Empty)
        {
            return Result.Failure<(Guid, long, int)>(new Error("transfer.bad_handshake", "پاسخ سایت مقصد قابل خواندن نبود."));
        }
        // Keeps the host name the destination reports, and falls back to the host parsed from the
        // URL when none is given.
        session.RemoteHost = hello.Host ?? session.RemoteHost;
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        // A ChunkBytes of zero or less falls back to 4 MiB (4 × 1024 × 1024 = 4,194,304 bytes).
        return Result.Success((hello.SessionId, hello.Offset, hello.ChunkBytes > 0 ? hello.ChunkBytes : 4 * 1024 * 1024));
    }

    private async Task<Result> SendChunkAsync(HttpClient client, Guid sessionId, string key, long offset, byte[] chunk, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "/api/site-transfer/chunk")
        {
            Content = new ByteArrayContent(chunk)
        };
        // Signs over this chunk's offset and body, so a replayed or moved chunk produces a
        // signature that no longer fits.
        Sign(request, sessionId, key, "/api/site-transfer/chunk", offset, chunk);
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? Result.Success()
            : Result.Failure(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
    }

    private async Task<Result> CommitAsync(HttpClient client, Guid sessionId, string key, long offset, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "/api/site-transfer/commit")
        {
            Content = new ByteArrayContent([])
        };
        // The commit is signed over an empty body at the final offset, which tells the destination
        // how many bytes the sender delivered.
        Sign(request, sessionId, key, "/api/site-transfer/commit", offset, []);
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode
            ? Result.Success()
            : Result.Failure(await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The canonical payload joins the session id, the POST method, the path, a Unix-seconds
    /// timestamp, the offset and the body hash. Its signature goes in X-Transfer-Signature next to
    /// the other values, so the receiver can rebuild the same payload.
    /// </summary>
    private void Sign(HttpRequestMessage request, Guid sessionId, string key, string path, long offset, byte[] body)
    {
        // The timestamp is read once, so the signed value and the header value are the same.
        long timestamp = clock.GetUtcNow().ToUnixTimeSeconds();
        string canonical = TransferProtocol.CreateCanonicalPayload(sessionId, HttpMethod.Post.Method, path, timestamp, offset, TransferProtocol.HashBody(body));
        request.Headers.TryAddWithoutValidation("X-Zenvavel-Transfer", "t1");
        request.Headers.TryAddWithoutValidation("X-Transfer-Session", sessionId.ToString("D", System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Transfer-Timestamp", timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Transfer-Offset", offset.ToString(System.Globalization.CultureInfo.InvariantCulture));
        request.Headers.TryAddWithoutValidation("X-Transfer-Signature", TransferProtocol.Sign(key, canonical));
    }

    /// <summary>
    /// Uses the destination's JSON "message" property when it is a non-empty string. Otherwise it
    /// reports the numeric HTTP status code.
    /// </summary>
    private static async Task<Error> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using JsonDocument json = JsonDocument.Parse(body);
            // TryGetProperty throws InvalidOperationException when the root is not an object, and
            // GetString throws it when message is not a string or null. The catch below handles
            // both.
            if (json.RootElement.TryGetProperty("message", out JsonElement message)
                && message.GetString() is { Length: > 0 } readable)
            {
                return new Error("transfer.remote_refused", readable);
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or HttpRequestException)
        {
            // A non-JSON body does not change the reason; fall through to the status code.
        }
        // Example: a 413 response with an HTML body fails to parse, and the error carries code
        // 413.
        return new Error("transfer.remote_failed", $"سایت مقصد درخواست را نپذیرفت (کد {(int)response.StatusCode}).");
    }

    /// <summary>
    /// Sets Failed, the message and the finish time, then saves. Both the RunAsync failure branches
    /// and its exception handler use this.
    /// </summary>
    private async Task FailAsync(TransferSession session, string message, CancellationToken cancellationToken)
    {
        session.Status = TransferStatus.Failed;
        session.ErrorMessage = message;
        session.CompletedOnUtc = clock.GetUtcNow();
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves all pending changes on the shared context, including the tracked TransferSession.
    /// </summary>
    private Task SaveAsync(CancellationToken cancellationToken) => dbContext.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// Returns the SHA-256 of the whole file as 64 lowercase hex characters. HelloAsync sends it so
    /// the destination can check the assembled file.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 17, useAsync: true);
        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
