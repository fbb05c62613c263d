using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Files in an S3 or S3-compatible bucket, under an optional prefix folder. Downloads can go
/// straight to the bucket through a pre-signed URL.
/// </summary>
internal sealed class S3FileStorageProvider(ILogger<S3FileStorageProvider> logger) : IStorageProvider
{
    public const string ProviderId = "s3";

    public StorageProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        Title = "S3 / فضای ابری سازگار",
        Description = "فایل‌ها در یک باکت S3 یا سرویس سازگار با آن.",
        Icon = "bi-cloud",
        Order = 20,
        SupportsDirectDownload = true,
        Fields =
        [
            new() { Key = S3Connection.EndpointKey, Label = "نشانی سرویس", Placeholder = "https://s3.example.com", Help = "برای سرویس‌های سازگار با S3. برای خود AWS خالی بگذارید و ناحیه را وارد کنید." },
            new() { Key = S3Connection.RegionKey, Label = "ناحیه (Region)" },
            new() { Key = S3Connection.BucketKey, Label = "نام باکت", Required = true },
            new() { Key = S3Connection.AccessKeyKey, Label = "کلید دسترسی", Required = true },
            new() { Key = S3Connection.SecretKeyKey, Label = "کلید محرمانه", Type = StorageFieldType.Password, Required = true },
            new() { Key = S3Connection.PrefixKey, Label = "پوشه", Placeholder = "uploads" },
            new() { Key = S3Connection.PathStyleKey, Label = "آدرس‌دهی مسیری (path-style)", Type = StorageFieldType.Bool },
        ],
    };

    public Task<Result> TestAsync(StorageProviderSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return RunAsync(settings, async (client, bucket) =>
        {
            var probe = S3Connection.ObjectKey(settings.Text(S3Connection.PrefixKey), $".zenvavel-write-test-{Guid.NewGuid():N}");
            await client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = probe, ContentBody = "zenvavel" }, cancellationToken).ConfigureAwait(false);
            await client.DeleteObjectAsync(bucket, probe, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    public async Task<Result<string>> SaveAsync(StorageProviderSettings settings, string key, Stream content, string? contentType, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(content);
        if (!TryResolveObjectKey(settings, key, out var objectKey))
            return Result.Failure<string>(StorageErrors.InvalidKey);

        var saved = await RunAsync(settings, async (client, bucket) =>
        {
            using var transfer = new TransferUtility(client);
            await transfer.UploadAsync(new TransferUtilityUploadRequest
            {
                BucketName = bucket,
                Key = objectKey,
                InputStream = content,
                AutoCloseStream = false,
                ContentType = contentType,
            }, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }).ConfigureAwait(false);
        return saved.IsSuccess ? Result.Success(key) : Result.Failure<string>(saved.Error);
    }

    public async Task<Result<Stream>> OpenReadAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!TryResolveObjectKey(settings, key, out var objectKey))
            return Result.Failure<Stream>(StorageErrors.InvalidKey);

        AmazonS3Client? client = null;
        try
        {
            client = Create(settings, out var bucket);
            var response = await client.GetObjectAsync(bucket, objectKey, cancellationToken).ConfigureAwait(false);
            // The client stays open until the caller has read the body.
            return Result.Success<Stream>(new Backups.Storage.OwningStream(response.ResponseStream, new Owned(response, client)));
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            client?.Dispose();
            return Result.Failure<Stream>(StorageErrors.NotFound);
        }
        catch (Exception ex) when (S3Connection.IsTransport(ex))
        {
            client?.Dispose();
            logger.LogError(ex, "Opening an S3 object for reading failed.");
            return Result.Failure<Stream>(StorageErrors.Transport(S3Connection.Describe(ex)));
        }
        catch (OperationCanceledException)
        {
            client?.Dispose();
            throw;
        }
    }

    public async Task<Result<bool>> ExistsAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!TryResolveObjectKey(settings, key, out var objectKey))
            return Result.Failure<bool>(StorageErrors.InvalidKey);

        var exists = false;
        var checkedResult = await RunAsync(settings, async (client, bucket) =>
        {
            try
            {
                await client.GetObjectMetadataAsync(bucket, objectKey, cancellationToken).ConfigureAwait(false);
                exists = true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                exists = false;
            }

            return Result.Success();
        }).ConfigureAwait(false);
        return checkedResult.IsSuccess ? Result.Success(exists) : Result.Failure<bool>(checkedResult.Error);
    }

    public Task<Result> DeleteAsync(StorageProviderSettings settings, string key, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!TryResolveObjectKey(settings, key, out var objectKey))
            return Task.FromResult(Result.Failure(StorageErrors.InvalidKey));

        // Deleting a missing object succeeds in S3, so a repeated delete is harmless.
        return RunAsync(settings, async (client, bucket) =>
        {
            await client.DeleteObjectAsync(bucket, objectKey, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        });
    }

    public Task<Result<FileDownloadTicket>> GetDownloadTicketAsync(StorageProviderSettings settings, string key, string? downloadFileName, TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!TryResolveObjectKey(settings, key, out var objectKey))
            return Task.FromResult(Result.Failure<FileDownloadTicket>(StorageErrors.InvalidKey));

        try
        {
            using var client = Create(settings, out var bucket);
            var request = new GetPreSignedUrlRequest
            {
                BucketName = bucket,
                Key = objectKey,
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.Add(lifetime),
            };
            if (!string.IsNullOrWhiteSpace(downloadFileName))
            {
                request.ResponseHeaderOverrides.ContentDisposition =
                    "attachment; filename*=UTF-8''" + Uri.EscapeDataString(downloadFileName);
            }

            var url = client.GetPreSignedURL(request);
            return Task.FromResult(Result.Success(FileDownloadTicket.Redirect(new Uri(url))));
        }
        catch (Exception ex) when (S3Connection.IsTransport(ex))
        {
            logger.LogError(ex, "Signing an S3 download URL failed.");
            return Task.FromResult(Result.Failure<FileDownloadTicket>(StorageErrors.Transport(S3Connection.Describe(ex))));
        }
    }

    /// <summary>Keys are relative and normalized; one that climbs or is absolute is refused, as on the other providers.</summary>
    private static bool TryResolveObjectKey(StorageProviderSettings settings, string key, out string objectKey)
    {
        objectKey = string.Empty;
        if (string.IsNullOrWhiteSpace(key) || key.Contains("..", StringComparison.Ordinal) || key.StartsWith('/') || key.StartsWith('\\'))
            return false;

        var segments = key.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0 || segments.Any(segment => segment is "." or ".."))
            return false;

        objectKey = S3Connection.ObjectKey(settings.Text(S3Connection.PrefixKey), string.Join('/', segments));
        return true;
    }

    private static AmazonS3Client Create(StorageProviderSettings settings, out string bucket)
    {
        bucket = settings.Require(S3Connection.BucketKey);
        return S3Connection.Create(settings.Text(S3Connection.EndpointKey), settings.Text(S3Connection.RegionKey),
            settings.Require(S3Connection.AccessKeyKey), settings.Require(S3Connection.SecretKeyKey), settings.Flag(S3Connection.PathStyleKey, false));
    }

    private async Task<Result> RunAsync(StorageProviderSettings settings, Func<AmazonS3Client, string, Task<Result>> operation)
    {
        try
        {
            using var client = Create(settings, out var bucket);
            return await operation(client, bucket).ConfigureAwait(false);
        }
        catch (Exception ex) when (S3Connection.IsTransport(ex))
        {
            logger.LogError(ex, "An S3 storage operation failed.");
            return Result.Failure(StorageErrors.Transport(S3Connection.Describe(ex)));
        }
    }

    /// <summary>Disposes the response and then the client once the body stream is done.</summary>
    private sealed class Owned(IDisposable response, IDisposable client) : IDisposable
    {
        public void Dispose()
        {
            response.Dispose();
            client.Dispose();
        }
    }
}
