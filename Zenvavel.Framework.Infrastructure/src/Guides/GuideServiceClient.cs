/*
 * Fetches guide index entries, articles and binary assets from a remote service and returns every
 * outcome as a Result instead of throwing. Index and article calls go through SendJsonAsync, which
 * checks registration, builds a signed GET via CreateSignedGet, applies a deadline and turns 404s,
 * other failure codes and unreadable bodies into Error values. OpenAssetAsync uses the same
 * registration check and signing but streams the body and hands the live response to the caller.
 * ServiceErrorAsync refines 401 and 403 replies by reading an "error" code from the body.
 * Registration is read from the options monitor on each call.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Guides;
using Zenvavel.Framework.Core.Updates;
using Zenvavel.Framework.Infrastructure.Updates;

namespace Zenvavel.Framework.Infrastructure.Guides;

/// <summary>
/// Fetches guide content from the vendor over the already-registered, signed site
/// channel. Authorization travels in the signature, never in the path.
/// </summary>
public sealed class GuideServiceClient(
    HttpClient httpClient,
    IOptionsMonitor<UpdateOptions> optionsMonitor,
    IUpdateServiceEndpoint endpoint,
    SiteRequestSigner requestSigner,
    ILogger<GuideServiceClient> logger) : IGuideServiceClient
{
    /// <summary>
    /// Only SendJsonAsync links this deadline; OpenAssetAsync relies on the caller's token and the
    /// HttpClient's own settings.
    /// </summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Web defaults give camelCase names with case-insensitive matching, so a body property such as
    /// "error" or "title" binds regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Whether this installation currently holds an active registration.</summary>
    public bool IsRegistered => optionsMonitor.CurrentValue.IsRegistered;

    public Task<Result<IReadOnlyList<GuideIndexEntry>>> GetIndexAsync(
        GuideAudience audience, string culture, CancellationToken cancellationToken = default)
    {
        // Only the culture is escaped; the audience segment comes from GuideAudiences.Name as is.
        return SendJsonAsync<IReadOnlyList<GuideIndexEntry>>(
            $"api/site/guides/index?audience={GuideAudiences.Name(audience)}&culture={Uri.EscapeDataString(culture)}",
            cancellationToken);
    }

    public Task<Result<GuideArticle>> GetArticleAsync(
        GuideAudience audience, string key, string culture, CancellationToken cancellationToken = default)
    {
        // A key that fails canonicalization is rejected with guide.invalid_key before any request
        // is sent. Otherwise the canonical form, not the raw key, goes into the path.
        var canonical = GuideTopicKey.Canonicalize(key);
        if (canonical is null)
            return Task.FromResult<Result<GuideArticle>>(Result.Failure<GuideArticle>(
                new Error("guide.invalid_key", "کلید آموزش معتبر نیست.")));

        return SendJsonAsync<GuideArticle>(
            $"api/site/guides/{GuideAudiences.Name(audience)}/{canonical}?culture={Uri.EscapeDataString(culture)}",
            cancellationToken);
    }

    public async Task<Result<GuideAssetStream>> OpenAssetAsync(
        GuideAudience audience, Guid assetId, string? range = null, string? ifNoneMatch = null,
        CancellationToken cancellationToken = default)
    {
        // The registration check runs before any request is built, so an unregistered site never
        // reaches the network.
        if (!IsRegistered) return Result.Failure<GuideAssetStream>(NotRegistered());

        // The response is declared outside the try so the finally block can dispose it on every
        // exit except the streaming success path.
        HttpResponseMessage? response = null;
        try
        {
            using var request = CreateSignedGet(
                $"api/site/guides/{GuideAudiences.Name(audience)}/assets/{assetId.ToString("D", CultureInfo.InvariantCulture)}");
            // Caller-supplied Range and If-None-Match values are forwarded unparsed, and blank
            // values are left off the request entirely.
            if (!string.IsNullOrWhiteSpace(range)) request.Headers.TryAddWithoutValidation("Range", range);
            if (!string.IsNullOrWhiteSpace(ifNoneMatch)) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);

            // ResponseHeadersRead returns as soon as headers arrive, so the asset body is not
            // buffered and can be streamed to the caller.
            response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

            // A 304 counts as success but carries only StatusCode and ETag with no Content.
            // Callers must check StatusCode before reading the stream.
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                var cached = new GuideAssetStream
                {
                    StatusCode = (int)response.StatusCode,
                    ETag = response.Headers.ETag?.ToString()
                };
                response.Dispose();
                return Result.Success(cached);
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                response.Dispose();
                return Result.Failure<GuideAssetStream>(new Error(
                    "guide.asset_not_found", "این فایل آموزشی در سرویس موجود نیست."));
            }

            // A 206 Partial Content reply passes this check and is returned as a stream with its
            // ContentRange filled in.
            if (!response.IsSuccessStatusCode)
            {
                var error = await ServiceErrorAsync(response, cancellationToken).ConfigureAwait(false);
                response.Dispose();
                return Result.Failure<GuideAssetStream>(error);
            }

            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            var success = new GuideAssetStream
            {
                StatusCode = (int)response.StatusCode,
                ContentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream",
                ContentLength = response.Content.Headers.ContentLength,
                ETag = response.Headers.ETag?.ToString(),
                ContentRange = response.Content.Headers.ContentRange?.ToString(),
                AcceptsRanges = response.Headers.AcceptRanges.Count > 0,
                Content = stream,
                Transport = response
            };
            // Clearing the local stops the finally block from disposing the response. From here
            // the caller owns Transport and must dispose it to release the connection.
            response = null;              // ownership handed to the returned stream
            return Result.Success(success);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Guide asset {AssetId} could not be fetched.", assetId);
            return Result.Failure<GuideAssetStream>(ConnectionError());
        }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning(ex, "Guide asset request lacked a valid site binding.");
            return Result.Failure<GuideAssetStream>(BindingError());
        }
        finally
        {
            response?.Dispose();
        }
    }

    private async Task<Result<T>> SendJsonAsync<T>(string relativePath, CancellationToken cancellationToken)
    {
        if (!IsRegistered) return Result.Failure<T>(NotRegistered());

        try
        {
            // The linked source cancels on either the caller's token or after ReadTimeout. The
            // same token also governs error-body and JSON reads below.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(ReadTimeout);
            using var request = CreateSignedGet(relativePath);
            using var response = await httpClient.SendAsync(request, deadline.Token).ConfigureAwait(false);

            // Unlike OpenAssetAsync, this path ignores 304, because no conditional headers are
            // sent here.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Result.Failure<T>(new Error("guide.not_found", "برای این بخش آموزشی ثبت نشده است."));
            if (!response.IsSuccessStatusCode)
                return Result.Failure<T>(await ServiceErrorAsync(response, deadline.Token).ConfigureAwait(false));

            // A JSON body of literal null deserializes to null and is reported as
            // guide.invalid_response, the same as malformed JSON.
            var payload = await response.Content.ReadFromJsonAsync<T>(Json, deadline.Token).ConfigureAwait(false);
            return payload is null
                ? Result.Failure<T>(new Error("guide.invalid_response", "پاسخ سرویس آموزش معتبر نیست."))
                : Result.Success(payload);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            logger.LogWarning(ex, "Guide request failed: {Path}.", relativePath);
            return Result.Failure<T>(ConnectionError());
        }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "Guide service returned an unreadable body: {Path}.", relativePath);
            return Result.Failure<T>(new Error("guide.invalid_response", "پاسخ سرویس آموزش معتبر نیست."));
        }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning(ex, "Guide request lacked a valid site binding: {Path}.", relativePath);
            return Result.Failure<T>(BindingError());
        }
    }

    private HttpRequestMessage CreateSignedGet(string relativePath)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, endpoint.Resolve(relativePath));
        // GET requests carry no body, so the signature is computed over an empty payload.
        requestSigner.Sign(request, ReadOnlySpan<byte>.Empty);
        return request;
    }

    private static Error NotRegistered() => new(
        "guide.not_registered", "سایت هنوز در سرویس کنترل نسخه ثبت نشده است.");

    private static Error ConnectionError() => new(
        "guide.connection", "ارتباط با سرویس آموزش برقرار نشد.");

    private static Error BindingError() => new(
        "guide.binding_identity", "هویت دامنه یا سرور سایت با لایسنس ثبت\u200Cشده همخوانی ندارد.");

    /// <summary>
    /// Maps a service error to a user-facing message. A blocked or expired
    /// installation, or one whose binding does not match, cannot read guides.
    /// </summary>
    private static async Task<Error> ServiceErrorAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // A 403 with body {"error":"binding_mismatch"} yields guide.binding_identity, matching
        // BindingError. Any other status, such as 500, skips the body and becomes guide.service
        // with "HTTP 500" in the message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var code = await ReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
            return code switch
            {
                "installation_blocked" => new Error(
                    "guide.blocked", "لایسنس این سایت فعال نیست یا منقضی شده است، بنابراین آموزش\u200Cها در دسترس نیستند."),
                "binding_mismatch" => new Error(
                    "guide.binding_identity", "هویت دامنه یا سرور سایت با لایسنس ثبت\u200Cشده همخوانی ندارد."),
                _ => new Error("guide.unauthorized", "سرویس اجازهٔ دسترسی به آموزش\u200Cها را نداد.")
            };
        }

        return new Error("guide.service", $"سرویس آموزش خطا برگرداند (HTTP {(int)response.StatusCode}).");
    }

    private static async Task<string?> ReadErrorCodeAsync(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var document = await response.Content.ReadFromJsonAsync<JsonDocument>(Json, cancellationToken)
                .ConfigureAwait(false);
            // A body without an "error" property returns null, which falls through to
            // guide.unauthorized.
            return document is not null && document.RootElement.TryGetProperty("error", out var error)
                ? error.GetString()
                : null;
        }
        catch (Exception ex) when (
            ex is JsonException or HttpRequestException or IOException or TaskCanceledException or NotSupportedException)
        {
            // No readable body: the caller falls back to the generic denial.
            return null;
        }
    }
}
