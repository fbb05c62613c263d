/*
 * Saves uploads and routes reads, existence checks, download links and deletes to storage
 * providers from the catalog, reading the storage settings again on each call. SaveAsync takes the
 * active provider from the settings, checks the content type, spools the upload to a temporary
 * file while counting bytes and hashing, builds an object key and hands the spooled stream to the
 * provider. The other operations are routed by the provider id the caller passes in, through
 * ResolveAsync. Each provider receives its settings from Decrypt, where secret fields are
 * unprotected and blank fields get their defaults.
 */
using System.Buffers;
using System.IO;
using System.Security.Cryptography;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Resolves the <em>active</em> provider on every call, decrypts secrets, and routes every operation
/// to the right provider — which is also what makes multi-provider side-by-side work.
/// </summary>
internal sealed class FileStore : IFileStore
{
    private readonly ISettingsService settings;
    private readonly IStorageProviderCatalog catalog;
    private readonly ISettingsSecretProtector secretProtector;

    /// <summary>Hard ceiling even when the configured limit is bigger — protects against storage abuse.</summary>
    private const long AbsoluteMaxBytes = 2L * 1024 * 1024 * 1024; // 2 GB

    public FileStore(ISettingsService settings, IStorageProviderCatalog catalog, ISettingsSecretProtector secretProtector)
    {
        this.settings = settings;
        this.catalog = catalog;
        this.secretProtector = secretProtector;
    }

    /// <summary>
    /// The result is null when the catalog has no descriptor for the configured ActiveProviderId.
    /// </summary>
    public async Task<StorageProviderDescriptor?> GetActiveProviderAsync(CancellationToken cancellationToken = default)
    {
        StorageSettings options = await this.settings.GetAsync<StorageSettings>(cancellationToken).ConfigureAwait(false);
        return this.catalog.Find(options.ActiveProviderId);
    }

    /// <summary>
    /// Only a null request or a blank container throws. Every other rejection comes back as a
    /// failed Result, and the provider is called only after all checks pass.
    /// </summary>
    public async Task<Result<StoredFileInfo>> SaveAsync(FileSaveRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Container);

        StorageSettings options = await this.settings.GetAsync<StorageSettings>(cancellationToken).ConfigureAwait(false);
        IStorageProvider? provider = this.catalog.Resolve(options.ActiveProviderId);
        if (provider is null)
        {
            // An empty catalog means storage was never set up, so it reports NotConfigured.
            // Otherwise the configured id matches nothing and the id goes into the error.
            return Result.Failure<StoredFileInfo>(
                this.catalog.All.Count == 0
                    ? StorageErrors.NotConfigured
                    : StorageErrors.UnknownProvider(options.ActiveProviderId));
        }

        // A blank type becomes application/octet-stream, and " Image/PNG " becomes "image/png".
        // The allow-list check is case-insensitive.
        string contentType = string.IsNullOrWhiteSpace(request.ContentType) ? "application/octet-stream" : request.ContentType.Trim().ToLowerInvariant();
        // An empty allow-list accepts every content type.
        if (request.AllowedContentTypes.Count > 0
            && !request.AllowedContentTypes.Contains(contentType, StringComparer.OrdinalIgnoreCase))
        {
            return Result.Failure<StoredFileInfo>(StorageErrors.UnsupportedType(contentType));
        }

        // A positive per-request MaxSizeBytes overrides the setting. With MaxSizeBytes 0 and
        // MaxUploadSizeMb 10, the limit is 10 × 1024 × 1024 = 10485760 bytes. A MaxUploadSizeMb of
        // 0 or less is raised to 1 MB, and either value is then capped at AbsoluteMaxBytes.
        long limit = request.MaxSizeBytes > 0
            ? request.MaxSizeBytes
            : Math.Max(1, options.MaxUploadSizeMb) * 1024L * 1024L;
        limit = Math.Min(limit, AbsoluteMaxBytes);

        // The upload is spooled to disk first, because the size and hash must be known before the
        // key can be built.
        var buffer = new TempFileStream();
        try
        {
            (long size, string hash)? measured = await CopyMeasuredAsync(request.Content, buffer, limit, cancellationToken).ConfigureAwait(false);
            if (measured is null)
            {
                await buffer.DisposeAsync().ConfigureAwait(false);
                return Result.Failure<StoredFileInfo>(StorageErrors.TooLarge(limit));
            }

            var (size, hash) = measured.Value;
            // Rewinds the spooled copy so the provider reads it from the start. Without this the
            // provider would see an empty stream.
            buffer.Position = 0;

            string? key = BuildKey(request, hash, size, contentType);
            if (key is null)
            {
                return Result.Failure<StoredFileInfo>(StorageErrors.InvalidKey);
            }

            // Secret settings are unprotected only once the upload has passed every check.
            StorageProviderSettings providerSettings = Decrypt(provider, options);
            Result<string> result = await provider.SaveAsync(providerSettings, key, buffer, contentType, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                return Result.Failure<StoredFileInfo>(result.Error);
            }

            // The key reported back is the one the provider returned, which may differ from the
            // key that was built.
            return Result.Success(new StoredFileInfo(
                ProviderId: provider.Descriptor.Id,
                Key: result.Value!,
                SizeBytes: size,
                ContentType: contentType,
                Sha256: hash));
        }
        finally
        {
            await buffer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Routes by the caller's provider id rather than the active one, so a file stays reachable
    /// after the active provider changes.
    /// </summary>
    public async Task<Result<Stream>> OpenReadAsync(string providerId, string key, CancellationToken cancellationToken = default)
    {
        var target = await this.ResolveAsync(providerId, cancellationToken).ConfigureAwait(false);
        if (target.IsFailure)
        {
            return Result.Failure<Stream>(target.Error);
        }
        return await target.Value.Item1.OpenReadAsync(target.Value.Item2, key, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(
        string providerId,
        string key,
        string? downloadFileName = null,
        TimeSpan? lifetime = null,
        CancellationToken cancellationToken = default)
    {
        // The settings are needed here only for the default link lifetime. A caller-supplied
        // lifetime is used as given, and DownloadUrlMinutes 0 yields one minute.
        StorageSettings options = await this.settings.GetAsync<StorageSettings>(cancellationToken).ConfigureAwait(false);
        var target = await this.ResolveAsync(providerId, cancellationToken).ConfigureAwait(false);
        if (target.IsFailure)
        {
            return Result.Failure<FileDownloadTicket>(target.Error);
        }
        TimeSpan life = lifetime ?? TimeSpan.FromMinutes(Math.Max(1, options.DownloadUrlMinutes));
        return await target.Value.Item1.GetDownloadTicketAsync(target.Value.Item2, key, downloadFileName, life, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result<bool>> ExistsAsync(string providerId, string key, CancellationToken cancellationToken = default)
    {
        var target = await this.ResolveAsync(providerId, cancellationToken).ConfigureAwait(false);
        if (target.IsFailure)
        {
            return Result.Failure<bool>(target.Error);
        }
        return await target.Value.Item1.ExistsAsync(target.Value.Item2, key, cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> DeleteAsync(string providerId, string key, CancellationToken cancellationToken = default)
    {
        var target = await this.ResolveAsync(providerId, cancellationToken).ConfigureAwait(false);
        if (target.IsFailure)
        {
            return Result.Failure(target.Error);
        }
        return await target.Value.Item1.DeleteAsync(target.Value.Item2, key, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Resolves a provider by id together with its decrypted settings.</summary>
    private async Task<Result<(IStorageProvider Provider, StorageProviderSettings Settings)>> ResolveAsync(string? providerId, CancellationToken cancellationToken)
    {
        // A null or unknown id produces an UnknownProvider failure carrying that id.
        IStorageProvider? provider = this.catalog.Resolve(providerId);
        if (provider is null)
        {
            return Result.Failure<(IStorageProvider, StorageProviderSettings)>(StorageErrors.UnknownProvider(providerId));
        }
        StorageSettings options = await this.settings.GetAsync<StorageSettings>(cancellationToken).ConfigureAwait(false);
        return Result.Success<(IStorageProvider, StorageProviderSettings)>((provider, Decrypt(provider, options)));
    }

    /// <summary>Unprotects secret fields and fills defaults for anything the user left blank.</summary>
    private StorageProviderSettings Decrypt(IStorageProvider provider, StorageSettings options)
    {
        // Builds settings from the provider's own field list. Stored values for keys the
        // descriptor does not declare are dropped, and field keys are matched case-insensitively.
        IReadOnlyDictionary<string, string> raw = options.ValuesFor(provider.Descriptor.Id);
        HashSet<string> secretKeys = provider.Descriptor.Fields
            .Where(static field => field.Secret)
            .Select(static field => field.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (StorageField field in provider.Descriptor.Fields)
        {
            raw.TryGetValue(field.Key, out string? value);
            // Blank or missing values take the field default, even for secret fields, so defaults
            // are never passed to Unprotect.
            if (string.IsNullOrWhiteSpace(value))
            {
                values[field.Key] = field.DefaultValue;
                continue;
            }
            values[field.Key] = secretKeys.Contains(field.Key)
                ? this.secretProtector.Unprotect(value)
                : value;
        }

        return new StorageProviderSettings(values);
    }

    /// <summary>
    /// Builds the object key. The content hash makes default keys deterministic per content and month,
    /// which dedupes and keeps keys short; re-uploading the same file in the same month returns the same object.
    /// </summary>
    private static string? BuildKey(FileSaveRequest request, string hash, long size, string contentType)
    {
        // "/Avatars/" becomes "avatars".
        string container = request.Container.Trim('/').ToLowerInvariant();
        string extension = NormalizeExtension(request.FileName);
        // The same timestamp feeds both the default key and the factory context.
        DateTimeOffset now = DateTimeOffset.UtcNow;

        // The default shape is "avatars/{year}/{month}/{64 hex chars}.jpg". Identical content
        // saved in the same container and month with the same extension gets the same key.
        if (request.KeyFactory is null)
        {
            // Bucket by year/month so a provider never accumulates one enormous directory listing.
            return $"{container}/{now:yyyy}/{now:MM}/{hash}{extension}";
        }

        // A key from the factory must pass IsSafeKey. A null return here makes SaveAsync fail with
        // InvalidKey.
        string key = request.KeyFactory(new StorageKeyContext(container, request.FileName, extension, hash, size, contentType, now));
        if (!IsSafeKey(key))
        {
            return null;
        }
        return key.Trim('/');
    }

    /// <summary>Keys are object paths, not filesystem paths — but they must still never escape the root.</summary>
    private static bool IsSafeKey(string key)
    {
        // Rejects blank keys and keys longer than 900 characters.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 900)
        {
            return false;
        }

        // Backslashes are refused so that no segment can hide a separator from the split below.
        if (Path.IsPathRooted(key) || key.Contains('\\'))
        {
            return false;
        }

        // Empty segments from "a//b" or a leading or trailing slash are skipped rather than
        // rejected. Every remaining segment must not be "." or "..", and must contain no control
        // character or any of " * : < > ? |.
        foreach (string segment in key.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment is "." or ".." || segment.Any(static c => c < ' ' || c is '"' or '*' or ':' or '<' or '>' or '?' or '|'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>`.JPG` → `.jpg`; anything implausible (no dot, odd chars) → empty.</summary>
    private static string NormalizeExtension(string fileName)
    {
        // "photo.JPG" gives ".jpg" and "archive.tar.gz" gives ".gz". "README", "file." and ".jpé"
        // give an empty string. The length limit counts the dot, so at most 11 characters may
        // follow it.
        string extension = Path.GetExtension(fileName);
        if (extension.Length <= 1 || extension.Length > 12 || !extension.Skip(1).All(char.IsAsciiLetterOrDigit))
        {
            return string.Empty;
        }
        return extension.ToLowerInvariant();
    }

    /// <summary>Streams from source to destination computing SHA-256; aborts (returns null) past <paramref name="limit"/>.</summary>
    private static async Task<(long Size, string Sha256)?> CopyMeasuredAsync(Stream source, Stream destination, long limit, CancellationToken cancellationToken)
    {
        // The rented array may be larger than requested; reads fill whatever length is returned.
        // The array goes back to the pool in finally, even when the copy aborts or throws.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            using var hasher = SHA256.Create();
            long total = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                total += read;
                // The size check runs before the chunk is hashed or written. With a limit of 100
                // and chunks of 80 and 30 bytes, the total reaches 110, null is returned and only
                // 80 bytes were written.
                if (total > limit)
                {
                    return null;
                }
                hasher.TransformBlock(buffer, 0, read, null, 0);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            // Finalising with an empty block completes the digest over every byte passed to
            // TransformBlock. The hex form is 64 lowercase characters.
            hasher.TransformFinalBlock([], 0, 0);
            string hash = Convert.ToHexStringLower(hasher.Hash!);
            return (total, hash);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>Spools into a temp file instead of memory and deletes it on close.</summary>
    private sealed class TempFileStream : FileStream
    {
        /// <summary>
        /// A fresh GUID name with CreateNew means an existing file is never reused. FileShare.None
        /// keeps other handles out, and DeleteOnClose removes the file when the stream is disposed.
        /// </summary>
        public TempFileStream()
            : base(
                Path.Combine(Path.GetTempPath(), $"zenvavel-upload-{Guid.NewGuid():N}.tmp"),
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.DeleteOnClose | FileOptions.Asynchronous)
        {
        }
    }
}
