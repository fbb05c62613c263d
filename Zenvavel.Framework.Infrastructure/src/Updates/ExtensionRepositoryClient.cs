/*
 * Fetches plugin and theme catalog pages, package details, icons, screenshots and demo-pack
 * information from a remote repository over signed GET requests, and hands release downloads on to
 * the update service client. Each repository call first checks the registration flag in the
 * current options, builds a relative path with escaped segments, resolves it through the endpoint
 * and signs it before sending. Catalog, detail and image results pass through HybridCache under
 * one shared tag. Failures are stored as error records and removed right after being read, so only
 * successes stay cached. Single-package info and demo-pack lookups skip the cache, and HTTP, I/O,
 * timeout, JSON and binding exceptions are all turned into Result failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// کلاینت امضاشدهٔ مخزن افزونه و قالب. پاسخ\u200Cهای فهرست، شامل تصاویر، در HybridCache با برچسب <see cref="CacheTag"/> به\u200Cمدت کوتاه
/// نگه داشته می\u200Cشوند تا هر بازدید سایت بارگیری را تکرار نکند.
/// </summary>
public sealed class ExtensionRepositoryClient : IExtensionRepositoryClient
{
    /// <summary>
    /// Every catalog, detail and image entry written here carries this tag, so invalidating the tag
    /// drops all of them at once.
    /// </summary>
    public const string CacheTag = "zenvavel-extension-repository";

    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, for both payload and
    /// error-body parsing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Catalog and detail entries live two minutes in both the distributed and the local cache
    /// layer, and image entries live ten.
    /// </summary>
    private static readonly TimeSpan CatalogCacheLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ImageCacheLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Per-request deadlines that are linked to the caller's token: 20 seconds for JSON requests
    /// and 30 seconds for images, including the streamed body.
    /// </summary>
    private static readonly TimeSpan CatalogTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ImageTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient httpClient;
    private readonly IOptionsMonitor<UpdateOptions> optionsMonitor;
    private readonly IUpdateServiceEndpoint endpoint;
    private readonly SiteRequestSigner requestSigner;
    private readonly IUpdateServiceClient updateClient;
    private readonly HybridCache cache;
    private readonly ILogger<ExtensionRepositoryClient> logger;

    public ExtensionRepositoryClient(
        HttpClient httpClient,
        IOptionsMonitor<UpdateOptions> optionsMonitor,
        IUpdateServiceEndpoint endpoint,
        SiteRequestSigner requestSigner,
        IUpdateServiceClient updateClient,
        HybridCache cache,
        ILogger<ExtensionRepositoryClient> logger)
    {
        this.httpClient = httpClient;
        this.optionsMonitor = optionsMonitor;
        this.endpoint = endpoint;
        this.requestSigner = requestSigner;
        this.updateClient = updateClient;
        this.cache = cache;
        this.logger = logger;
    }

    /// <summary>
    /// Read from CurrentValue on every call, so a registration change in options takes effect on
    /// the next request without recreating this client.
    /// </summary>
    public bool IsRegistered => optionsMonitor.CurrentValue.IsRegistered;

    /// <summary>
    /// Builds the catalog query and serves it through the cache. The cache key is the full query
    /// string, so each distinct filter and page combination is cached separately.
    /// </summary>
    public Task<Result<ExtensionCatalogPage>> BrowseAsync(
        ExtensionKind kind, ExtensionBrowseQuery query, string channel,
        int page, int pageSize, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Parameters are appended in a fixed order with invariant digits, so equal queries give
        // equal cache keys. A page below 1 becomes 1 and pageSize is clamped to 1..50, so page 0
        // with pageSize 200 yields page=1&pageSize=50.
        var builder = new StringBuilder($"api/site/repository")
            .Append("?kind=").Append(KindName(kind))
            .Append("&channel=").Append(Uri.EscapeDataString(channel))
            .Append("&page=").Append(Math.Max(1, page).ToString(CultureInfo.InvariantCulture))
            .Append("&pageSize=").Append(Math.Clamp(pageSize, 1, 50).ToString(CultureInfo.InvariantCulture));
        // Blank filters are left out and the others are trimmed, so " news " and "news" share one
        // cache entry.
        AppendFilter(builder, "search", query.Search);
        AppendFilter(builder, "category", query.Category);
        AppendFilter(builder, "tag", query.Tag);
        AppendFilter(builder, "sort", query.Sort);
        return GetCachedJsonAsync<ExtensionCatalogPage>(builder.ToString(), CatalogCacheLifetime, cancellationToken);
    }

    public Task<Result<ExtensionPackageDetail>> GetDetailAsync(
        ExtensionKind kind, string packageId, string channel,
        CancellationToken cancellationToken = default)
    {
        var path = $"api/site/repository/{KindName(kind)}/{Uri.EscapeDataString(packageId)}/detail"
            + $"?channel={Uri.EscapeDataString(channel)}";
        // Details on any channel are cached for the catalog lifetime. The channel is part of the
        // key, so stable and other channels are held apart.
        return GetCachedJsonAsync<ExtensionPackageDetail>(path, CatalogCacheLifetime, cancellationToken);
    }

    public Task<Result<ExtensionRepositoryAsset>> GetScreenshotAsync(
        ExtensionKind kind, string packageId, int index,
        CancellationToken cancellationToken = default)
    {
        // A negative index fails at once with the same code as a missing image, with no cache
        // lookup or network call. Any other index is appended as an invariant number.
        return index < 0
            ? Task.FromResult(Result.Failure<ExtensionRepositoryAsset>(
                new Error("extension.icon_not_found", "تصویر این بسته در مخزن موجود نیست.")))
            : GetCachedImageAsync(
                $"api/site/repository/{KindName(kind)}/{Uri.EscapeDataString(packageId)}/screenshots/"
                + index.ToString(CultureInfo.InvariantCulture),
                cancellationToken);
    }

    public Task<Result<ExtensionPackageInfo>> GetAsync(
        ExtensionKind kind, string packageId, string channel, CancellationToken cancellationToken = default)
    {
        var path = $"api/site/repository/{KindName(kind)}/{Uri.EscapeDataString(packageId)}?channel={Uri.EscapeDataString(channel)}";
        // Goes straight to SendJsonAsync without the cache, so each call asks the repository
        // again.
        return SendJsonAsync<ExtensionPackageInfo>(path, cancellationToken);
    }

    public Task<Result<ExtensionRepositoryAsset>> GetIconAsync(
        ExtensionKind kind, string packageId, CancellationToken cancellationToken = default)
    {
        return GetCachedImageAsync(
            $"api/site/repository/{KindName(kind)}/{Uri.EscapeDataString(packageId)}/icon",
            cancellationToken);
    }

    public async Task<Result<ExtensionDemoPackInfo>> GetDemoPackAsync(
        ExtensionKind kind, string packageId, CancellationToken cancellationToken = default)
    {
        // Demo-pack lookup always reads the stable-channel detail and bypasses the cache that
        // GetDetailAsync would use for the same path.
        var path = $"api/site/repository/{KindName(kind)}/{Uri.EscapeDataString(packageId)}/detail"
            + "?channel=stable";
        var detail = await SendJsonAsync<ExtensionPackageDetail>(path, cancellationToken).ConfigureAwait(false);
        if (detail.IsFailure)
        {
            // A failure of the detail request, such as not found or not registered, is passed on
            // with its original code.
            return Result.Failure<ExtensionDemoPackInfo>(detail.Error);
        }

        // Detail that was read successfully but has no demo pack is reported as demo_not_found
        // rather than as an invalid response.
        var demoPack = detail.Value.Package.DemoPack;
        return demoPack is null
            ? Result.Failure<ExtensionDemoPackInfo>(new Error("extension.demo_not_found", "برای این بسته در مخزن، بستهٔ دمویی منتشر نشده است."))
            : Result.Success(demoPack);
    }

    private async Task<Result<ExtensionRepositoryAsset>> GetCachedImageAsync(string path, CancellationToken cancellationToken)
    {
        // Registration is checked before the cache, so once registration is off, images cached
        // earlier are not served.
        if (!IsRegistered)
        {
            return Result.Failure<ExtensionRepositoryAsset>(NotRegistered());
        }

        // The prefix keeps image keys apart from JSON keys. The path already contains the kind,
        // the escaped package id and, for screenshots, the index.
        var cacheKey = $"extension-image|{path}";
        // The factory runs only on a miss and always returns a record, failure included, so a
        // failed fetch does not throw through the cache and concurrent callers for one key share
        // one outcome.
        var cached = await cache.GetOrCreateAsync(
            cacheKey,
            async token =>
            {
                var fresh = await FetchImageAsync(path, token).ConfigureAwait(false);
                return fresh.IsSuccess
                    ? new CachedImage(fresh.Value.Content, fresh.Value.ContentType, null, null)
                    : new CachedImage(null, null, fresh.Error.Code, fresh.Error.Message);
            },
            new HybridCacheEntryOptions
            {
                Expiration = ImageCacheLifetime,
                LocalCacheExpiration = ImageCacheLifetime
            },
            tags: [CacheTag],
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // Success needs both the bytes and a content type. Otherwise the record holds the error of
        // the fetch that filled it.
        if (cached.Content is { } content && cached.ContentType is { } contentType)
        {
            return Result.Success(new ExtensionRepositoryAsset(content, contentType));
        }

        // A stored failure is evicted as soon as it is read, so the next request retries instead
        // of reusing the error for ten minutes. CancellationToken.None lets the eviction finish
        // even if the caller has cancelled.
        await cache.RemoveAsync(cacheKey, CancellationToken.None).ConfigureAwait(false);
        return Result.Failure<ExtensionRepositoryAsset>(
            new Error(cached.ErrorCode ?? "extension.icon_not_found", cached.ErrorMessage ?? "تصویر این بسته در مخزن موجود نیست."));
    }

    private async Task<Result<ExtensionRepositoryAsset>> FetchImageAsync(string path, CancellationToken cancellationToken)
    {
        // Image size limit of 2 MiB, which is 2,097,152 bytes, used both for the declared length
        // and for the streamed total.
        const long MaxIconBytes = 2L * 1024 * 1024;
        if (!IsRegistered)
        {
            return Result.Failure<ExtensionRepositoryAsset>(NotRegistered());
        }

        try
        {
            // The linked source stops the request and the body read on either caller cancellation
            // or the 30-second deadline.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ImageTimeout);
            using var request = CreateSignedGet(path);
            // Only headers are awaited here, so the body is not buffered before the size checks
            // below can reject it.
            using var response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);
            // A 404 uses the same code and message as a negative screenshot index.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return Result.Failure<ExtensionRepositoryAsset>(
                    new Error("extension.icon_not_found", "تصویر این بسته در مخزن موجود نیست."));
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<ExtensionRepositoryAsset>(await ServiceErrorAsync(response, deadline.Token).ConfigureAwait(false));
            }

            // A declared length over the limit is refused before any reading. A missing
            // Content-Length does not match, so the streaming check below is then the only guard.
            if (response.Content.Headers.ContentLength is > MaxIconBytes)
            {
                return Result.Failure<ExtensionRepositoryAsset>(
                    new Error("extension.icon_size", "حجم تصویر مخزن بیش از حد مجاز است."));
            }

            await using var source = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            await using var target = new MemoryStream();
            var buffer = new byte[81_920];
            int read;
            while ((read = await source.ReadAsync(buffer, deadline.Token).ConfigureAwait(false)) > 0)
            {
                // The total is checked before writing, so the buffer never passes the limit. With
                // 2,090,000 bytes held and 10,000 more read, 2,100,000 is over 2,097,152 and the
                // image is refused.
                if (target.Length + read > MaxIconBytes)
                {
                    return Result.Failure<ExtensionRepositoryAsset>(
                        new Error("extension.icon_size", "حجم تصویر مخزن بیش از حد مجاز است."));
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            // MediaType drops parameters such as charset. A response without a Content-Type header
            // is labelled application/octet-stream.
            return Result.Success(new ExtensionRepositoryAsset(
                target.ToArray(),
                response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream"));
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            // TaskCanceledException covers both the deadline and caller cancellation, and both are
            // reported as a connection failure.
            logger.LogWarning(exception, "Extension repository image request failed for {Path}.", path);
            return Result.Failure<ExtensionRepositoryAsset>(ConnectionError());
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException from resolving, signing or sending the request is
            // reported as a site-binding mismatch rather than as a connection error.
            logger.LogWarning(exception, "Extension repository request lacked a valid site binding.");
            return Result.Failure<ExtensionRepositoryAsset>(BindingError());
        }
    }

    /// <summary>
    /// Accepts only relative download URLs and otherwise passes the size limit, progress and
    /// cancellation unchanged to the update service client.
    /// </summary>
    public Task<Result> DownloadAsync(
        string downloadUrl, string destinationFilePath, long maxBytes,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // دایرکتوری release در بدنهٔ manifest می\u200Cآید؛ نسخهٔ نسبی آن باید داخل دامنهٔ ثابت مخزن بماند و هرگز میزبان مقصد نگیرد.
        if (string.IsNullOrWhiteSpace(downloadUrl)
            || !Uri.TryCreate(downloadUrl, UriKind.Relative, out _)
            || downloadUrl.StartsWith("//", StringComparison.Ordinal)
            || downloadUrl.Contains('\\'))
        {
            return Task.FromResult(Result.Failure(new Error(
                "extension.download_url", "آدرس دانلود release خارج از دامنهٔ ثابت مخزن است.")));
        }

        return updateClient.DownloadAsync(
            downloadUrl, destinationFilePath, maxBytes, progress, cancellationToken);
    }

    private async Task<Result<T>> GetCachedJsonAsync<T>(
        string relativePath, TimeSpan lifetime, CancellationToken cancellationToken)
        where T : class
    {
        // Checked before the cache for the same reason as with images: cached catalog data is not
        // served once registration is off.
        if (!IsRegistered)
        {
            return Result.Failure<T>(NotRegistered());
        }

        // خطا کش نمی\u200Cشود تا فعال\u200Cسازی لایسنس فوراً دیده شود.
        var cacheKey = "extension-repository|" + typeof(T).Name + "|" + relativePath;
        var cached = await cache.GetOrCreateAsync(
            cacheKey,
            async token =>
            {
                var fresh = await SendJsonAsync<T>(relativePath, token).ConfigureAwait(false);
                return fresh.IsSuccess
                    ? new CachedPayload<T>(fresh.Value, null, null)
                    : new CachedPayload<T>(null, fresh.Error.Code, fresh.Error.Message);
            },
            new HybridCacheEntryOptions { Expiration = lifetime, LocalCacheExpiration = lifetime },
            tags: [CacheTag],
            cancellationToken: cancellationToken).ConfigureAwait(false);

        // A null Value means the factory stored a failure record.
        if (cached.Value is not null)
        {
            return Result.Success(cached.Value);
        }

        // The failure is evicted with CancellationToken.None so the eviction still runs after
        // caller cancellation. The fallback code and message apply only when the record carries
        // neither.
        await cache.RemoveAsync(cacheKey, CancellationToken.None).ConfigureAwait(false);
        return Result.Failure<T>(new Error(cached.ErrorCode ?? "extension.service", cached.ErrorMessage ?? "پاسخ مخزن معتبر نیست."));
    }

    private async Task<Result<T>> SendJsonAsync<T>(string relativePath, CancellationToken cancellationToken)
    {
        if (!IsRegistered)
        {
            return Result.Failure<T>(NotRegistered());
        }

        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(CatalogTimeout);
            using var request = CreateSignedGet(relativePath);
            // Default completion buffers the whole body within the deadline before the status is
            // inspected.
            using var response = await httpClient.SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 here becomes extension.not_found, unlike the image path, which reports a
                // missing image.
                return Result.Failure<T>(new Error("extension.not_found", "بسته در مخزن یافت نشد."));
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<T>(await ServiceErrorAsync(response, cancellationToken).ConfigureAwait(false));
            }

            // A body of literal JSON null deserializes to null and is reported as an invalid
            // response.
            var payload = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
            return payload is null
                ? Result.Failure<T>(new Error("extension.invalid_response", "پاسخ مخزن معتبر نیست."))
                : Result.Success(payload);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or TaskCanceledException)
        {
            logger.LogWarning(exception, "Extension repository request failed: {Path}.", relativePath);
            return Result.Failure<T>(ConnectionError());
        }
        catch (JsonException exception)
        {
            // A malformed or mistyped body is logged with its path and reported with the same code
            // as a null payload.
            logger.LogWarning(exception, "Extension repository returned an unreadable body: {Path}.", relativePath);
            return Result.Failure<T>(new Error("extension.invalid_response", "پاسخ مخزن معتبر نیست."));
        }
        catch (InvalidOperationException exception)
        {
            logger.LogWarning(exception, "Extension repository request lacked a valid site binding: {Path}.", relativePath);
            return Result.Failure<T>(BindingError());
        }
    }

    private HttpRequestMessage CreateSignedGet(string relativePath)
    {
        // The endpoint turns the relative path into the request URI, and the signer then stamps
        // the request with an empty body span because these GETs carry no content.
        var uri = endpoint.Resolve(relativePath);
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        requestSigner.Sign(request, ReadOnlySpan<byte>.Empty, false);
        return request;
    }

    /// <summary>
    /// Every kind other than Plugin maps to "theme".
    /// </summary>
    private static string KindName(ExtensionKind kind) => kind == ExtensionKind.Plugin ? "plugin" : "theme";

    /// <summary>
    /// Appends one escaped, trimmed query parameter and skips null, empty or whitespace-only
    /// values.
    /// </summary>
    internal static void AppendFilter(StringBuilder builder, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        builder.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value.Trim()));
    }

    private static Error NotRegistered() => new("extension.not_registered", "سایت هنوز در سرویس کنترل نسخه ثبت نشده است.");
    private static Error ConnectionError() => new("extension.connection", "ارتباط با مخزن افزونه و قالب برقرار نشد.");
    private static Error BindingError() => new(
        "extension.binding_identity",
        "هویت دامنه یا سرور سایت با لایسنس ثبت‌شده همخوانی ندارد.");

    /// <summary>
    /// For 401 and 403 the body's error code chooses a specific message, and an unknown or
    /// unreadable code falls back to a generic unauthorized error. Other statuses give
    /// extension.service with the numeric status, for example "HTTP 502".
    /// </summary>
    private static async Task<Error> ServiceErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // بدنه فقط برای خواندن کد خطا خوانده می‌شود و هرگز به کاربر یا لاگ داده نمی‌شود.
            var errorCode = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
            return errorCode switch
            {
                "not_entitled" => new Error(
                    "extension.not_entitled",
                    "لایسنس این سایت شامل دسترسی به این بخش از مخزن نیست. برای فعال‌سازی، لایسنس خود را ارتقا دهید."),
                "installation_blocked" => new Error(
                    "extension.blocked", "لایسنس این سایت فعال نیست یا منقضی شده است، بنابراین مخزن در دسترس نیست."),
                "binding_mismatch" => new Error(
                    "extension.binding_identity",
                    "هویت دامنه یا سرور سایت با لایسنس ثبت‌شده همخوانی ندارد. تغییر دامنه یا سرور باید از پنل مرکزی انجام شود."),
                _ => new Error("extension.unauthorized", "سرویس کنترل نسخه اجازه دسترسی به مخزن را نداد؛ وضعیت ثبت و لایسنس را بررسی کنید.")
            };
        }

        return new Error("extension.service", $"مخزن خطا برگرداند (HTTP {(int)response.StatusCode}).");
    }

    /// <summary>
    /// Returns the string value of the top-level "error" property. It returns null for a body
    /// without that property or one that fails to read or parse, which leads to the generic
    /// unauthorized error.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = await response.Content.ReadFromJsonAsync<JsonDocument>(Json, cancellationToken)
                .ConfigureAwait(false);
            return document?.RootElement.TryGetProperty("error", out var errorElement) == true
                ? errorElement.GetString()
                : null;
        }
        catch (Exception exception) when (exception is JsonException or HttpRequestException or IOException
            or TaskCanceledException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Cacheable shapes in which either the content fields or the error fields are set, so failures
    /// can pass through HybridCache as values rather than exceptions.
    /// </summary>
    private sealed record CachedImage(byte[]? Content, string? ContentType, string? ErrorCode, string? ErrorMessage);
    private sealed record CachedPayload<T>(T? Value, string? ErrorCode, string? ErrorMessage)
        where T : class;

}
