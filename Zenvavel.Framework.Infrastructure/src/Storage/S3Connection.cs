using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace Zenvavel.Framework.Infrastructure.Storage;

/// <summary>
/// Builds the S3 client both S3 providers (file storage and backups) share, from their settings
/// values: an S3-compatible endpoint URL (or an AWS region), access key, secret key and whether to
/// address the bucket by path. Object keys live under a prefix folder inside the bucket.
/// </summary>
internal static class S3Connection
{
    public const string EndpointKey = "endpoint";
    public const string RegionKey = "region";
    public const string BucketKey = "bucket";
    public const string AccessKeyKey = "accessKey";
    public const string SecretKeyKey = "secretKey";
    public const string PrefixKey = "prefix";
    public const string PathStyleKey = "pathStyle";

    /// <summary>Settings → client; the values come through the callers' settings readers.</summary>
    public static AmazonS3Client Create(string? endpoint, string? region, string accessKey, string secretKey, bool pathStyle)
    {
        var config = new AmazonS3Config
        {
            ForcePathStyle = pathStyle,
            // S3-compatible services often reject the newer default checksums.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
        };

        if (!string.IsNullOrWhiteSpace(endpoint))
        {
            config.ServiceURL = endpoint.Trim();
            if (!string.IsNullOrWhiteSpace(region))
            {
                config.AuthenticationRegion = region.Trim();
            }
        }
        else if (!string.IsNullOrWhiteSpace(region))
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region.Trim());
        }
        else
        {
            throw new InvalidOperationException("نشانی سرویس S3 یا ناحیهٔ آن وارد نشده است.");
        }

        return new AmazonS3Client(new BasicAWSCredentials(accessKey, secretKey), config);
    }

    /// <summary>The prefix as "a/b" (no leading or trailing slash, no "." or ".." segments); empty for the bucket root.</summary>
    public static string NormalizePrefix(string? prefix)
        => string.Join('/', (prefix ?? string.Empty).Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(segment => segment is not ("." or "..")));

    public static string ObjectKey(string? prefix, string relative)
    {
        var normalized = NormalizePrefix(prefix);
        return normalized.Length == 0 ? relative : normalized + "/" + relative;
    }

    /// <summary>A failure the remote end or the network caused, as opposed to a fault in the code.</summary>
    public static bool IsTransport(Exception exception)
        => exception is AmazonServiceException or AmazonClientException or IOException or TimeoutException
            or System.Net.Http.HttpRequestException or InvalidOperationException;

    public static string Describe(Exception exception) => exception switch
    {
        AmazonS3Exception { StatusCode: System.Net.HttpStatusCode.Forbidden } => "دسترسی به باکت پذیرفته نشد. کلیدهای دسترسی و مجوزها را بررسی کنید.",
        AmazonS3Exception { StatusCode: System.Net.HttpStatusCode.NotFound } => "باکت یا فایل پیدا نشد.",
        AmazonS3Exception s3 => "خطای S3: " + (s3.ErrorCode ?? s3.Message),
        System.Net.Http.HttpRequestException or TimeoutException or AmazonClientException => "اتصال به سرویس S3 برقرار نشد. نشانی سرویس و دسترسی شبکه را بررسی کنید.",
        _ => exception.Message,
    };
}
