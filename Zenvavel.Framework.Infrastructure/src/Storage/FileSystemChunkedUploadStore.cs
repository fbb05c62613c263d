/*
 * Stages a large upload in pieces on local disk, then hands the finished bytes to the file store
 * or to the caller. Each session gets its own folder under "_uploads" in the configured root,
 * holding a JSON metadata file and a part file that grows with each append. The length of the part
 * file is the only record of how many bytes have arrived. BeginAsync creates the folder, and every
 * later call first goes through OpenAsync, which checks the id, expiry and owner. CompleteAsync,
 * AbandonAsync and the callback handed out by OpenCompletedAsync delete the folder, and
 * PurgeExpiredAsync sweeps away folders that were left behind.
 */
namespace Zenvavel.Framework.Infrastructure.Storage;

using System.Text.Json;

using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;

internal sealed class FileSystemChunkedUploadStore : IChunkedUploadStore
{
    /// <summary>
    /// Sessions expire 12 hours after creation or after their last accepted append; the same span
    /// ages out folders whose metadata cannot be read.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);
    /// <summary>
    /// Web defaults write camelCase property names and read them back case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions MetaJson = new(JsonSerializerDefaults.Web);

    private IOptions<FileSystemStorageOptions> options;
    private IFileStore fileStore;
    private IPublicFileContainerRegistry publicContainers;

    private const string StagingFolder = "_uploads";
    private const string PartFile = "part.bin";
    private const string MetaFile = "session.json";
    /// <summary>
    /// 2 × 1024³ = 2,147,483,648 bytes; the L suffix keeps the product in long, since it exceeds
    /// int.MaxValue.
    /// </summary>
    private const long DefaultMaxBytes = 2L * 1024 * 1024 * 1024;

    public FileSystemChunkedUploadStore(
        IOptions<FileSystemStorageOptions> options,
        IFileStore fileStore,
        IPublicFileContainerRegistry publicContainers)
    {
        this.options = options;
        this.fileStore = fileStore;
        this.publicContainers = publicContainers;
    }
    /// <summary>
    /// The size limit is read from options at this point, so a later change to the option leaves
    /// existing sessions alone.
    /// </summary>
    public async Task<Result<ChunkedUploadSession>> BeginAsync(
        ChunkedUploadRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A total of zero or below is rejected, so every session expects at least one byte.
        if (string.IsNullOrWhiteSpace(request.Container) ||
            string.IsNullOrWhiteSpace(request.FileName) ||
            string.IsNullOrWhiteSpace(request.OwnerKey) ||
            request.TotalSizeBytes <= 0)
        {
            return Result.Failure<ChunkedUploadSession>(ChunkedUploadErrors.InvalidRequest);
        }

        if (request.TotalSizeBytes > MaxBytes())
        {
            return Result.Failure<ChunkedUploadSession>(ChunkedUploadErrors.TooLarge);
        }

        // Container and content type are trimmed and lower-cased, while FileName, OwnerKey and the
        // allowed types are stored as given; the spread builds a new array, so later changes to
        // the request's collection do not reach the session.
        var meta = new SessionMeta
        {
            Id = Guid.CreateVersion7(),
            Container = request.Container.Trim().ToLowerInvariant(),
            FileName = request.FileName,
            ContentType = string.IsNullOrWhiteSpace(request.ContentType)
                ? "application/octet-stream"
                : request.ContentType.Trim().ToLowerInvariant(),
            TotalSizeBytes = request.TotalSizeBytes,
            OwnerKey = request.OwnerKey,
            AllowedContentTypes = [.. request.AllowedContentTypes],
            ExpiresOnUtc = DateTimeOffset.UtcNow.Add(Lifetime),
        };

        var folder = FolderFor(meta.Id);
        Directory.CreateDirectory(folder);

        await WriteMetaAsync(folder, meta, cancellationToken).ConfigureAwait(false);
        // The empty part file lets Received report 0 and lets AppendAsync open the file with
        // FileMode.Open, which requires it to exist.
        await File.WriteAllBytesAsync(Path.Combine(folder, PartFile), [], cancellationToken).ConfigureAwait(false);

        return Result.Success(Describe(meta, received: 0));
    }

    public async Task<Result<ChunkedUploadSession>> GetAsync(
        Guid sessionId,
        string ownerKey,
        CancellationToken cancellationToken = default)
    {
        var session = await OpenAsync(sessionId, ownerKey, cancellationToken).ConfigureAwait(false);
        if (session.IsFailure)
        {
            return Result.Failure<ChunkedUploadSession>(session.Error);
        }

        // The received count comes from the part file's current length; a lookup does not extend
        // the expiry.
        return Result.Success(Describe(session.Value, Received(FolderFor(sessionId))));
    }

    /// <summary>
    /// The offset must equal the bytes already staged. For example, with 5,242,880 bytes on disk,
    /// offset 5,242,880 is accepted, and offset 0 gets OffsetMismatch(5,242,880) so the client can
    /// resume.
    /// </summary>
    public async Task<Result<ChunkedUploadSession>> AppendAsync(
        Guid sessionId,
        string ownerKey,
        long offset,
        Stream content,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        var session = await OpenAsync(sessionId, ownerKey, cancellationToken).ConfigureAwait(false);
        if (session.IsFailure)
        {
            return Result.Failure<ChunkedUploadSession>(session.Error);
        }

        var meta = session.Value;
        var folder = FolderFor(sessionId);
        var partPath = Path.Combine(folder, PartFile);
        var received = Received(folder);

        if (offset != received)
        {
            return Result.Failure<ChunkedUploadSession>(ChunkedUploadErrors.OffsetMismatch(received));
        }

        // FileShare.None holds the part file exclusively, so a concurrent append to the same
        // session fails to open it instead of interleaving bytes.
        await using (var part = new FileStream(
                                    partPath,
                                    FileMode.Open,
                                    FileAccess.Write,
                                    FileShare.None,
                                    bufferSize: 81_920,
                                    useAsync: true))
        {
            // FileMode.Open starts at byte 0; without the seek, the chunk would overwrite earlier
            // data.
            part.Seek(0, SeekOrigin.End);

            var buffer = new byte[81_920];

            // The running total starts at the bytes already on disk so it can be compared with the
            // declared total.
            var written = received;
            int read;

            while ((read = await content.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                written += read;
                // The read that crosses the total is not written. With a total of 100, 90 staged
                // and a read of 20, the total becomes 110, so those 20 bytes are dropped. Bytes
                // from earlier reads in the same call stay in the part file, and the expiry is not
                // refreshed.
                if (written > meta.TotalSizeBytes)
                {
                    // stop before exceeding the declared total
                    await part.FlushAsync(cancellationToken).ConfigureAwait(false);
                    return Result.Failure<ChunkedUploadSession>(ChunkedUploadErrors.TooLarge);
                }

                await part.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            await part.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // activity extends the lifetime
        meta.ExpiresOnUtc = DateTimeOffset.UtcNow.Add(Lifetime);
        // session.json is rewritten only after an append has been fully accepted.
        await WriteMetaAsync(folder, meta, cancellationToken).ConfigureAwait(false);

        // The length is read again after the part stream has been closed.
        return Result.Success(Describe(meta, Received(folder)));
    }

    public async Task<Result<StoredFileInfo>> CompleteAsync(
        Guid sessionId,
        string ownerKey,
        CancellationToken cancellationToken = default)
    {
        var session = await OpenAsync(sessionId, ownerKey, cancellationToken).ConfigureAwait(false);
        if (session.IsFailure)
        {
            return Result.Failure<StoredFileInfo>(session.Error);
        }

        var meta = session.Value;
        var folder = FolderFor(sessionId);

        // Completion needs at least the declared total staged.
        if (Received(folder) < meta.TotalSizeBytes)
        {
            return Result.Failure<StoredFileInfo>(ChunkedUploadErrors.Incomplete);
        }

        Result<StoredFileInfo> stored;

        // The exclusive share blocks appends while the store reads the staged bytes.
        await using (var source = new FileStream(
                                      Path.Combine(folder, PartFile),
                                      FileMode.Open,
                                      FileAccess.Read,
                                      FileShare.None,
                                      bufferSize: 81_920,
                                      useAsync: true))
        {
            // The declared total and the allowed types captured at creation are passed on as the
            // limits for the save. A declared public container keys the file as /files reads it.
            var publicContainer = publicContainers.Find(meta.Container);
            // When Find returns null, no key factory is passed; otherwise the delegate builds the
            // key from the hash and name that the store hands it.
            stored = await fileStore.SaveAsync(
                         new FileSaveRequest
                         {
                             Container = meta.Container,
                             FileName = meta.FileName,
                             Content = source,
                             ContentType = meta.ContentType,
                             MaxSizeBytes = meta.TotalSizeBytes,
                             AllowedContentTypes = meta.AllowedContentTypes,
                             KeyFactory = publicContainer is null ? null : key => publicContainer.KeyFor(key.Sha256, key.FileName),
                         },
                         cancellationToken).ConfigureAwait(false);
        }

        // The folder is deleted after the using block has closed the part file, and whatever the
        // save returned, so the session cannot be completed a second time.
        Discard(folder);
        return stored;
    }

    /// <summary>
    /// Hands the caller an open stream over the staged bytes instead of saving them. The caller
    /// owns the stream, and the returned callback deletes the folder.
    /// </summary>
    public async Task<Result<ChunkedUploadContent>> OpenCompletedAsync(
        Guid sessionId,
        string ownerKey,
        CancellationToken cancellationToken = default)
    {
        var session = await OpenAsync(sessionId, ownerKey, cancellationToken).ConfigureAwait(false);
        if (session.IsFailure)
        {
            return Result.Failure<ChunkedUploadContent>(session.Error);
        }

        var meta = session.Value;
        var folder = FolderFor(sessionId);
        if (Received(folder) < meta.TotalSizeBytes)
        {
            return Result.Failure<ChunkedUploadContent>(ChunkedUploadErrors.Incomplete);
        }

        // Opened with FileShare.None, so appends and other reads of this session fail while the
        // caller holds the stream.
        var stream = new FileStream(
            Path.Combine(folder, PartFile),
            FileMode.Open,
            FileAccess.Read,
            FileShare.None,
            bufferSize: 81_920,
            useAsync: true);

        return Result.Success(new ChunkedUploadContent(
            Describe(meta, received: meta.TotalSizeBytes),
            stream,
            () =>
            {
                Discard(folder);
                return ValueTask.CompletedTask;
            }));
    }

    /// <summary>
    /// Only the owner can discard a live session; expired ones are already removed by OpenAsync and
    /// report NotFound.
    /// </summary>
    public async Task<Result> AbandonAsync(
        Guid sessionId,
        string ownerKey,
        CancellationToken cancellationToken = default)
    {
        var session = await OpenAsync(sessionId, ownerKey, cancellationToken).ConfigureAwait(false);
        if (session.IsFailure)
        {
            return Result.Failure(session.Error);
        }

        Discard(FolderFor(sessionId));
        return Result.Success();
    }

    /// <summary>
    /// Returns 0 when no session folder has ever been created. The count includes folders that
    /// Discard could not actually remove.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(CancellationToken cancellationToken = default)
    {
        var root = StagingRoot();
        if (!Directory.Exists(root))
        {
            return 0;
        }

        var now = DateTimeOffset.UtcNow;
        var purged = 0;

        // Every direct subfolder is treated as a session. Folders without readable metadata are
        // removed once untouched for a full lifetime, along with expired ones.
        foreach (var folder in Directory.EnumerateDirectories(root))
        {
            // Cancellation is checked between folders, so folders already purged stay purged.
            cancellationToken.ThrowIfCancellationRequested();

            var meta = await ReadMetaAsync(folder, cancellationToken).ConfigureAwait(false);
            // Missing metadata falls back to file times; otherwise the stored expiry decides.
            if (meta is null ? IsStale(folder, now) : meta.ExpiresOnUtc <= now)
            {
                Discard(folder);
                purged++;
            }
        }

        return purged;
    }

    /// <summary>Loads a session metadata by id.</summary>
    /// <param name="sessionId">The session.</param>
    /// <param name="ownerKey">The owning identity.</param>
    /// <param name="cancellationToken">A token to cancel the operation.</param>
    /// <returns>The session; a failure of InvalidRequest, NotFound or Forbidden otherwise.</returns>
    private async Task<Result<SessionMeta>> OpenAsync(
        Guid sessionId,
        string ownerKey,
        CancellationToken cancellationToken)
    {
        // Empty ids and blank owners are rejected before touching the disk.
        if (sessionId == Guid.Empty || string.IsNullOrWhiteSpace(ownerKey))
        {
            return Result.Failure<SessionMeta>(ChunkedUploadErrors.InvalidRequest);
        }

        var folder = FolderFor(sessionId);
        var meta = await ReadMetaAsync(folder, cancellationToken).ConfigureAwait(false);

        // ReadMetaAsync returns null both for a missing file and for an unreadable one, so both
        // report NotFound.
        if (meta is null)
        {
            return Result.Failure<SessionMeta>(ChunkedUploadErrors.NotFound);
        }

        // An expired session is deleted on first access and looks to the caller exactly like one
        // that never existed.
        if (meta.ExpiresOnUtc <= DateTimeOffset.UtcNow)
        {
            Discard(folder);
            return Result.Failure<SessionMeta>(ChunkedUploadErrors.NotFound);
        }

        // a session is bound to the identity that created it
        return string.Equals(meta.OwnerKey, ownerKey, StringComparison.Ordinal)
            ? Result.Success(meta)
            : Result.Failure<SessionMeta>(ChunkedUploadErrors.Forbidden);
    }

    private static ChunkedUploadSession Describe(SessionMeta meta, long received) => new(
        meta.Id,
        meta.FileName,
        meta.ContentType,
        meta.TotalSizeBytes,
        received,
        meta.ExpiresOnUtc);

    /// <summary>
    /// Takes the newest write time among the folder, the metadata file and the part file; a missing
    /// file reports a very early time, so it never wins. For example, with the last write at 08:00
    /// UTC, the folder becomes stale at 20:00 UTC.
    /// </summary>
    private static bool IsStale(string folder, DateTimeOffset now)
    {
        var touched = Directory.GetLastWriteTimeUtc(folder);
        var metaTime = File.GetLastWriteTimeUtc(Path.Combine(folder, MetaFile));
        var partTime = File.GetLastWriteTimeUtc(Path.Combine(folder, PartFile));
        if (metaTime > touched)
        {
            touched = metaTime;
        }

        if (partTime > touched)
        {
            touched = partTime;
        }

        return touched.Add(Lifetime) <= now.UtcDateTime;
    }

    /// <summary>
    /// A missing part file counts as zero bytes.
    /// </summary>
    private static long Received(string folder)
    {
        var part = new FileInfo(Path.Combine(folder, PartFile));
        return part.Exists
            ? part.Length
            : 0;
    }

    /// <summary>
    /// FileMode.Create truncates the file, so shorter JSON leaves no trailing bytes from the
    /// previous version.
    /// </summary>
    private static async Task WriteMetaAsync(string folder, SessionMeta meta, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            Path.Combine(folder, MetaFile),
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);

        await JsonSerializer.SerializeAsync(stream, meta, MetaJson, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null for a missing file, malformed JSON, an I/O error such as a concurrent write
    /// holding the file, or a JSON null literal; other exceptions, including cancellation,
    /// propagate.
    /// </summary>
    private static async Task<SessionMeta?> ReadMetaAsync(string folder, CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, MetaFile);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);

            return await JsonSerializer.DeserializeAsync<SessionMeta>(stream, MetaJson, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// A folder that cannot be deleted stays on disk and is retried by a later purge once its
    /// metadata expires or it goes stale.
    /// </summary>
    private static void Discard(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (IOException)
        {
            // removal is best-effort
        }
        catch (UnauthorizedAccessException)
        {
            // removal is best-effort
        }
    }

    /// <summary>
    /// "is &gt; 0" is false for null. For example, null or -1 gives 2 GiB, and 500,000,000 gives
    /// that value.
    /// </summary>
    private long MaxBytes()
    {
        var value = options.Value.MaxStagedUploadBytes;
        return value is > 0
            ? value.Value
            : DefaultMaxBytes;
    }

    /// <summary>
    /// The staging area sits under the installation root and does not go through
    /// IStorageRootResolver, unlike FileSystemFileStorage; it throws when RootPath is blank.
    /// </summary>
    private string StagingRoot()
    {
        var root = options.Value.RootPath;

        if (!string.IsNullOrWhiteSpace(root))
        {
            return Path.Combine(Path.GetFullPath(root), StagingFolder);
        }

        throw new InvalidOperationException(
            $"{nameof(FileSystemStorageOptions)}.{nameof(FileSystemStorageOptions.RootPath)} is not configured.");
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so a session id cannot add separators or
    /// ".." to the path.
    /// </summary>
    private string FolderFor(Guid sessionId)
        => Path.Combine(StagingRoot(), sessionId.ToString("N"));

    /// <summary>Session metadata persisted beside the staged bytes.</summary>
    private sealed class SessionMeta
    {
        public Guid Id { get; set; }

        public string Container { get; set; } = string.Empty;

        public string FileName { get; set; } = string.Empty;

        public string ContentType { get; set; } = string.Empty;

        public long TotalSizeBytes { get; set; }

        public string OwnerKey { get; set; } = string.Empty;

        /// <summary>
        /// Copied from the request without normalization and passed on unchanged as the save's
        /// limit.
        /// </summary>
        public string[] AllowedContentTypes { get; set; } = [];

        /// <summary>
        /// Compared with UtcNow by OpenAsync and PurgeExpiredAsync, and moved forward on each
        /// accepted append.
        /// </summary>
        public DateTimeOffset ExpiresOnUtc { get; set; }
    }
}
