using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Infrastructure.Storage;

namespace Zenvavel.Framework.Infrastructure.Backups.Storage;

/// <summary>
/// Backup archives in an S3 or S3-compatible bucket, under an optional prefix folder. A reference
/// is the object key, and counts only when it names an archive directly inside that folder.
/// </summary>
internal sealed class S3BackupStorageProvider : IBackupStorageProvider
{
    public const string ProviderId = "s3";

    private readonly ILogger<S3BackupStorageProvider> _logger;

    public S3BackupStorageProvider(ILogger<S3BackupStorageProvider> logger)
    {
        _logger = logger;
        Descriptor = new BackupStorageDescriptor
        {
            Id = ProviderId,
            Title = "S3 / فضای ابری سازگار",
            Description = "فضای پشتیبان در یک باکت S3 یا سرویس سازگار با آن.",
            Icon = "bi-cloud-arrow-up",
            Order = 40,
            Fields =
            [
                new BackupStorageField { Key = S3Connection.EndpointKey, Label = "نشانی سرویس", Placeholder = "https://s3.example.com", Help = "برای سرویس‌های سازگار با S3. برای خود AWS خالی بگذارید و ناحیه را وارد کنید." },
                new BackupStorageField { Key = S3Connection.RegionKey, Label = "ناحیه (Region)" },
                new BackupStorageField { Key = S3Connection.BucketKey, Label = "نام باکت", Required = true },
                new BackupStorageField { Key = S3Connection.AccessKeyKey, Label = "کلید دسترسی", Required = true },
                new BackupStorageField { Key = S3Connection.SecretKeyKey, Label = "کلید محرمانه", Type = BackupStorageFieldType.Secret, Required = true },
                new BackupStorageField { Key = S3Connection.PrefixKey, Label = "پوشه", Placeholder = "backups/zenvavel" },
                new BackupStorageField { Key = S3Connection.PathStyleKey, Label = "آدرس‌دهی مسیری (path-style)", Type = BackupStorageFieldType.Boolean },
            ],
        };
    }

    public BackupStorageDescriptor Descriptor { get; }

    public Task<Result> TestAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync(settings, async (client, bucket) =>
        {
            var probe = Reference(settings, $".zenvavel-write-test-{Guid.NewGuid():N}");
            await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = probe, ContentBody = "zenvavel" }, cancellationToken).ConfigureAwait(false);
            await client.DeleteObjectAsync(bucket, probe, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    public async Task<Result<string>> UploadAsync(
        BackupStorageSettings settings, string fileName, Stream content, long length,
        IBackupProgress progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(progress);
        var reference = Reference(settings, fileName);
        var uploaded = await RunAsync(settings, async (client, bucket) =>
        {
            using var transfer = new TransferUtility(client);
            var request = new TransferUtilityUploadRequest
            {
                BucketName = bucket,
                Key = reference,
                InputStream = content,
                AutoCloseStream = false,
                ContentType = "application/octet-stream",
            };
            request.UploadProgressEvent += (_, step) => progress.ReportItem(step.TransferredBytes, length, "ارسال به S3");
            await transfer.UploadAsync(request, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }).ConfigureAwait(false);
        return uploaded.IsSuccess ? Result.Success(reference) : Result.Failure<string>(uploaded.Error);
    }

    public async Task<Result<Stream>> OpenReadAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!IsInsideFolder(settings, reference))
            return Result.Failure<Stream>(BadReference());

        AmazonS3Client? client = null;
        try
        {
            client = Create(settings, out var bucket);
            var response = await client.GetObjectAsync(bucket, reference, cancellationToken).ConfigureAwait(false);
            var owner = client;
            return Result.Success<Stream>(new OwningStream(response.ResponseStream, new DisposeBoth(response, owner)));
        }
        catch (Exception ex) when (S3Connection.IsTransport(ex))
        {
            client?.Dispose();
            _logger.LogError(ex, "Reading {Reference} from S3 failed.", reference);
            return Result.Failure<Stream>(new Error("backup.remote_failed", S3Connection.Describe(ex)));
        }
    }

    public async Task<Result<IReadOnlyList<StoredBackupFile>>> ListAsync(BackupStorageSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var files = new List<StoredBackupFile>();
        var listed = await RunAsync(settings, async (client, bucket) =>
        {
            var prefix = S3Connection.NormalizePrefix(settings.Text(S3Connection.PrefixKey));
            var request = new ListObjectsV2Request { BucketName = bucket, Prefix = prefix.Length == 0 ? null : prefix + "/", Delimiter = "/" };
            ListObjectsV2Response response;
            do
            {
                response = await client.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);
                foreach (var item in response.S3Objects ?? [])
                {
                    var name = item.Key[(request.Prefix?.Length ?? 0)..];
                    if (name.EndsWith(".pbz", StringComparison.OrdinalIgnoreCase) && IsInsideFolder(settings, item.Key))
                    {
                        files.Add(new StoredBackupFile(item.Key, name, item.Size ?? 0, (item.LastModified ?? DateTime.MinValue).ToUniversalTime()));
                    }
                }

                request.ContinuationToken = response.NextContinuationToken;
            }
            while (response.IsTruncated == true);

            return Result.Success();
        }).ConfigureAwait(false);

        return listed.IsSuccess
            ? Result.Success<IReadOnlyList<StoredBackupFile>>(files.OrderByDescending(file => file.LastModifiedUtc).ToArray())
            : Result.Failure<IReadOnlyList<StoredBackupFile>>(listed.Error);
    }

    public Task<Result> DeleteAsync(BackupStorageSettings settings, string reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!IsInsideFolder(settings, reference))
            return Task.FromResult(Result.Failure(BadReference()));

        return RunAsync(settings, async (client, bucket) =>
        {
            await client.DeleteObjectAsync(bucket, reference, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    /// <summary>The object key of <paramref name="fileName"/>: "prefix/name", without a leading slash.</summary>
    private static string Reference(BackupStorageSettings settings, string fileName)
        => RemoteBackupPath.Combine(settings.Text(S3Connection.PrefixKey), fileName)[1..];

    private static bool IsInsideFolder(BackupStorageSettings settings, string? reference)
        => !string.IsNullOrWhiteSpace(reference) && !reference.StartsWith('/')
           && RemoteBackupPath.IsInsideFolder("/" + reference, settings.Text(S3Connection.PrefixKey));

    private static Error BadReference() => new("backup.bad_reference", "مسیر فایل روی مقصد معتبر نیست.");

    private static AmazonS3Client Create(BackupStorageSettings settings, out string bucket)
    {
        bucket = settings.Require(S3Connection.BucketKey);
        return S3Connection.Create(settings.Text(S3Connection.EndpointKey), settings.Text(S3Connection.RegionKey),
            settings.Require(S3Connection.AccessKeyKey), settings.Require(S3Connection.SecretKeyKey), settings.Flag(S3Connection.PathStyleKey, false));
    }

    private async Task<Result> RunAsync(BackupStorageSettings settings, Func<AmazonS3Client, string, Task<Result>> operation)
    {
        try
        {
            using var client = Create(settings, out var bucket);
            return await operation(client, bucket).ConfigureAwait(false);
        }
        catch (Exception ex) when (S3Connection.IsTransport(ex))
        {
            _logger.LogError(ex, "An S3 backup operation failed.");
            return Result.Failure(new Error("backup.remote_failed", S3Connection.Describe(ex)));
        }
    }

    private sealed class DisposeBoth(IDisposable first, IDisposable second) : IDisposable
    {
        public void Dispose()
        {
            first.Dispose();
            second.Dispose();
        }
    }
}
