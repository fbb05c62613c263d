/*
 * Talks to a remote version-control service about this site's package licences: it checks or
 * redeems a licence code, refreshes every locally stored grant, reads licence details and reports
 * installs. Every call goes through the generic SendAsync<T>, which serialises the payload, signs
 * the request over its exact body bytes, applies a shared 30-second deadline and turns HTTP,
 * transport and JSON failures into Result errors. Redeem and refresh pass each signed grant
 * document to the grant store together with the nonce sent in that same request. When the site is
 * not registered, every public method returns early without any network traffic.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

public sealed class ExtensionLicenseClient : IExtensionLicenseClient
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so anonymous payload members
    /// such as PackageId go out as packageId and the private response records bind whatever casing
    /// the service uses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Applied per request through a linked token source in SendAsync&lt;T&gt;, on top of the
    /// caller's token.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private readonly HttpClient httpClient;
    private readonly IOptionsMonitor<UpdateOptions> optionsMonitor;
    private readonly IUpdateServiceEndpoint endpoint;
    private readonly SiteRequestSigner requestSigner;
    private readonly ISiteExtensionGrantStore store;
    private readonly ILogger<ExtensionLicenseClient> logger;

    public ExtensionLicenseClient(HttpClient httpClient, IOptionsMonitor<UpdateOptions> optionsMonitor,
        IUpdateServiceEndpoint endpoint, SiteRequestSigner requestSigner, ISiteExtensionGrantStore store,
        ILogger<ExtensionLicenseClient> logger)
    {
        this.httpClient = httpClient;
        this.optionsMonitor = optionsMonitor;
        this.endpoint = endpoint;
        this.requestSigner = requestSigner;
        this.store = store;
        this.logger = logger;
    }

    /// <summary>
    /// Read from the options monitor on every access, so a change in registration takes effect on
    /// the next call without rebuilding the client.
    /// </summary>
    public bool IsRegistered => optionsMonitor.CurrentValue.IsRegistered;

    public Task<Result<ExtensionLicenseAnswer>> CheckAsync(ExtensionKind kind, string packageId, string? code,
        CancellationToken cancellationToken = default)
        => SendAsync(kind, packageId, code, false, cancellationToken);

    public Task<Result<ExtensionLicenseAnswer>> RedeemAsync(ExtensionKind kind, string packageId, string? code,
        CancellationToken cancellationToken = default)
        => SendAsync(kind, packageId, code, true, cancellationToken);

    /// <summary>
    /// Asks about every stored grant in one request and returns how many grants the store accepted
    /// again; when the site is unregistered or the store is empty, it returns 0 without a network
    /// call.
    /// </summary>
    public async Task<Result<int>> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!IsRegistered)
        {
            return Result.Success(0);
        }

        var mine = store.All;
        if (mine.Count == 0)
        {
            return Result.Success(0);
        }

        // One nonce covers the whole batch and is passed to Accept for every grant that comes
        // back.
        var nonce = CreateNonce();
        var payload = new
        {
            Packages = mine.Select(grant => new { Kind = KindName(grant.Kind), grant.PackageId }).ToList(),
            Nonce = nonce
        };
        var response = await PostAsync<RefreshResponse>("api/site/extension-license/refresh", payload, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsFailure)
        {
            return Result.Failure<int>(response.Error);
        }

        var refreshed = 0;
        // A response without a packages array counts as empty and yields 0.
        foreach (var item in response.Value.Packages ?? Array.Empty<RefreshItem>())
        {
            // Only "theme", in any casing, maps to Theme; every other kind string, including
            // unknown ones, is treated as Plugin.
            var kind = string.Equals(item.Kind, "theme", StringComparison.OrdinalIgnoreCase)
                ? ExtensionKind.Theme : ExtensionKind.Plugin;
            // A granted item that lacks either the document or the signature falls into the
            // removal branch below. A grant that Accept rejects is neither counted nor removed
            // here.
            if (item.Granted && item.GrantDocument is not null && item.GrantSignature is not null)
            {
                if (store.Accept(item.GrantDocument, item.GrantSignature, nonce).IsSuccess)
                {
                    refreshed++;
                }
            }
            else
            {
                // A package the service no longer grants loses its local grant.
                logger.LogWarning("The package grant for {Kind}/{PackageId} was withdrawn by the service: {Reason}.",
                    item.Kind, item.PackageId, item.ErrorCode);
                store.Remove(kind, item.PackageId);
            }
        }

        // Example: the service returns three items, two are accepted and one is withdrawn, so the
        // result is 2.
        return Result.Success(refreshed);
    }

    /// <summary>
    /// Asks the service for this site's licence of a package, including how long it has left.
    /// </summary>
    public async Task<Result<ExtensionLicenseInfo>> GetInfoAsync(ExtensionKind kind, string packageId,
        CancellationToken cancellationToken = default)
    {
        if (!IsRegistered)
        {
            return Result.Failure<ExtensionLicenseInfo>(new Error("license.not_registered",
                "این سایت هنوز در سرویس کنترل نسخه ثبت نشده است؛ اطلاعات لایسنس در دسترس نیست."));
        }

        // Validated before any request, so a malformed id never reaches the query string.
        if (!ExtensionIdentity.IsCanonicalId(packageId))
        {
            return Result.Failure<ExtensionLicenseInfo>(new Error("license.identity", "شناسهٔ بسته معتبر نیست."));
        }

        // The kind names are fixed literals, so only packageId needs escaping.
        var query = "?kind=" + KindName(kind) + "&packageId=" + Uri.EscapeDataString(packageId);
        var response = await GetAsync<InfoResponse>("api/site/extension-license/info" + query, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsFailure)
        {
            return Result.Failure<ExtensionLicenseInfo>(response.Error);
        }

        var body = response.Value;
        // A missing status becomes "none" and a missing message becomes empty; every other
        // optional field passes through as null.
        return Result.Success(new ExtensionLicenseInfo(
            body.Licensed, body.Status ?? "none", body.Message ?? string.Empty, body.RequiresLicense,
            body.PackageName, body.CodeHint, body.GrantMode, body.ActivatedAtUtc, body.ExpiresAtUtc,
            body.RemainingDays, body.UpdatesUntilUtc, body.RemainingUpdateDays, body.UpdatesIncluded,
            body.LastValidatedAtUtc, body.ValidationCount));
    }

    /// <summary>
    /// Best effort: unregistered sites and non-canonical ids are skipped silently, and a service
    /// failure is logged only at debug level, so every path shown returns success.
    /// </summary>
    public async Task<Result> ReportInstalledAsync(ExtensionKind kind, string packageId, string version,
        string action, string source, CancellationToken cancellationToken = default)
    {
        if (!IsRegistered || !ExtensionIdentity.IsCanonicalId(packageId))
        {
            return Result.Success();
        }

        var payload = new
        {
            Kind = KindName(kind), PackageId = packageId, Version = version, Action = action, Source = source
        };
        var response = await PostAsync<object>("api/site/extension-registry/installed", payload, cancellationToken)
            .ConfigureAwait(false);
        if (response.IsFailure)
        {
            logger.LogDebug("Reporting {Kind}/{PackageId} to the version-control service failed: {Reason}.",
                KindName(kind), packageId, response.Error.Code);
        }

        // The install itself has already succeeded locally.
        return Result.Success();
    }

    /// <summary>
    /// storeGrant selects the endpoint and decides whether a granted answer must be persisted
    /// before success is returned.
    /// </summary>
    private async Task<Result<ExtensionLicenseAnswer>> SendAsync(ExtensionKind kind, string packageId, string? code,
        bool storeGrant, CancellationToken cancellationToken)
    {
        if (!IsRegistered)
        {
            return Result.Failure<ExtensionLicenseAnswer>(new Error("license.not_registered",
                "این سایت هنوز در سرویس کنترل نسخه ثبت نشده است؛ بررسی لایسنس ممکن نیست."));
        }

        if (!ExtensionIdentity.IsCanonicalId(packageId))
        {
            return Result.Failure<ExtensionLicenseAnswer>(new Error("license.identity", "شناسهٔ بسته معتبر نیست."));
        }

        var nonce = CreateNonce();
        var payload = new
        {
            Kind = KindName(kind),
            PackageId = packageId,
            Code = string.IsNullOrWhiteSpace(code) ? null : code.Trim(),
            Nonce = nonce
        };
        var path = storeGrant ? "api/site/extension-license/redeem" : "api/site/extension-license/check";
        var response = await PostAsync<LicenseResponse>(path, payload, cancellationToken).ConfigureAwait(false);
        if (response.IsFailure)
        {
            return Result.Failure<ExtensionLicenseAnswer>(response.Error);
        }

        var body = response.Value;
        // When redeeming, a granted answer counts as success only after the store accepts it, so
        // callers never see a granted redeem that was not stored. A check ignores any grant fields
        // in the response.
        if (storeGrant && body.Granted)
        {
            if (body.GrantDocument is null || body.GrantSignature is null)
            {
                return Result.Failure<ExtensionLicenseAnswer>(new Error("license.no_grant",
                    "سرویس مجوز امضاشده‌ای بازنگرداند؛ دوباره تلاش کنید."));
            }

            var accepted = store.Accept(body.GrantDocument, body.GrantSignature, nonce);
            if (accepted.IsFailure)
            {
                return Result.Failure<ExtensionLicenseAnswer>(accepted.Error);
            }
        }

        // ErrorCode defaults to "unknown" when the service omits it.
        return Result.Success(new ExtensionLicenseAnswer(
            body.Granted, body.ErrorCode ?? "unknown", body.Message ?? string.Empty, body.Source ?? string.Empty,
            body.ExpiresAtUtc, body.UpdatesUntilUtc));
    }

    internal Task<Result<T>> PostAsync<T>(string path, object payload, CancellationToken cancellationToken)
        => SendAsync<T>(HttpMethod.Post, path, payload, cancellationToken);

    private Task<Result<T>> GetAsync<T>(string path, CancellationToken cancellationToken)
        => SendAsync<T>(HttpMethod.Get, path, payload: null, cancellationToken);

    /// <summary>
    /// One signed round trip for either verb.
    ///
    /// The signature, the shared timeout and the failure mapping are the same for a body-less GET
    /// as for a POST, and keeping them in one place is what makes <see cref="SiteRequestSigner"/>'s
    /// contract — "sign every outbound request" — actually true.
    /// </summary>
    private async Task<Result<T>> SendAsync<T>(HttpMethod method, string path, object? payload,
        CancellationToken cancellationToken)
    {
        try
        {
            // A GET signs an empty array. For a POST, the same byte array is both signed and sent
            // as content, so the signature covers exactly the bytes on the wire.
            var body = payload is null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(payload, Json);
            // The path is relative, so standard Uri resolution places it after the last '/' of
            // BaseUrl.
            using var request = new HttpRequestMessage(method, new Uri(new Uri(endpoint.BaseUrl), path));
            if (payload is not null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }

            // Runs after the content and its content type are attached, and before the request is
            // sent.
            requestSigner.Sign(request, body);
            // Cancels on either the caller's token or the 30-second deadline; the same token also
            // covers reading the error body or the success body.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(Timeout);
            using var response = await httpClient.SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<T>(await DescribeAsync(response, deadline.Token).ConfigureAwait(false));
            }

            var value = await response.Content.ReadFromJsonAsync<T>(Json, deadline.Token).ConfigureAwait(false);
            // A literal JSON null body deserialises to null and is reported as license.empty.
            return value is null
                ? Result.Failure<T>(new Error("license.empty", "پاسخ سرویس خالی بود."))
                : Result.Success(value);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter turns only deadline cancellation into license.timeout; a cancellation the
            // caller asked for propagates as an exception.
            return Result.Failure<T>(new Error("license.timeout", "ارتباط با سرویس کنترل نسخه در زمان مقرر برقرار نشد."));
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or InvalidOperationException)
        {
            // Transport errors, malformed JSON and invalid-operation errors become
            // license.unreachable; any other exception propagates to the caller.
            logger.LogWarning(exception, "A package licence request failed.");
            return Result.Failure<T>(new Error("license.unreachable", "ارتباط با سرویس کنترل نسخه برقرار نشد."));
        }
    }

    /// <summary>
    /// Reads a string "error" property from the failure body. Known codes take priority, then
    /// status 429, then a generic refusal carrying the numeric status. Examples: 403 with
    /// {"error":"binding_mismatch"} gives license.binding; 429 with an unrecognised code gives
    /// license.rate_limited; 500 with an HTML body fails to parse, leaves code null and gives
    /// license.refused with (500).
    /// </summary>
    private static async Task<Error> DescribeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        string? code = null;
        try
        {
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false));
            // TryGetProperty throws InvalidOperationException when the root is not an object, for
            // example an array; the catch below absorbs that and code stays null.
            if (document.RootElement.TryGetProperty("error", out var element) && element.ValueKind == JsonValueKind.String)
            {
                code = element.GetString();
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentException)
        {
        }

        return code switch
        {
            "installation_blocked" => new Error("license.blocked", "لایسنس این سایت فعال نیست؛ ابتدا وضعیت لایسنس سایت را بررسی کنید."),
            "binding_mismatch" => new Error("license.binding", "اتصال دامنه/سرور این سایت با لایسنس هم‌خوانی ندارد."),
            "invalid_package" => new Error("license.identity", "شناسهٔ بسته معتبر نیست."),
            _ when response.StatusCode == System.Net.HttpStatusCode.TooManyRequests =>
                new Error("license.rate_limited", "تعداد درخواست‌ها زیاد بوده است؛ کمی بعد دوباره تلاش کنید."),
            _ => new Error("license.refused", $"سرویس کنترل نسخه درخواست را نپذیرفت ({(int)response.StatusCode}).")
        };
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=' of padding; after trimming, the
    /// nonce is 43 URL-safe characters.
    /// </summary>
    private static string CreateNonce()
        => Base64UrlEncode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Produces the base64url alphabet without padding, so the value needs no escaping in JSON or
    /// URLs.
    /// </summary>
    private static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');

    /// <summary>
    /// Any kind other than Theme is sent as "plugin".
    /// </summary>
    private static string KindName(ExtensionKind kind) => kind == ExtensionKind.Theme ? "theme" : "plugin";

    /// <summary>
    /// The shapes here mirror the service's JSON and bind through the Web serializer options;
    /// nullable members tolerate fields the service leaves out.
    /// </summary>
    private sealed record LicenseResponse(bool Granted, string? ErrorCode, string? Message, string? Source,
        DateTime? ExpiresAtUtc, DateTime? UpdatesUntilUtc, string? GrantDocument, string? GrantSignature);

    private sealed record RefreshResponse(IReadOnlyList<RefreshItem> Packages);

    private sealed record RefreshItem(string Kind, string PackageId, bool Granted, string? ErrorCode,
        string? Message, string? GrantDocument, string? GrantSignature);

    private sealed record InfoResponse(bool Licensed, string? Status, string? Message, bool RequiresLicense,
        string? PackageName, string? CodeHint, string? GrantMode, DateTime? ActivatedAtUtc, DateTime? ExpiresAtUtc,
        int? RemainingDays, DateTime? UpdatesUntilUtc, int? RemainingUpdateDays, bool UpdatesIncluded,
        DateTime? LastValidatedAtUtc, long ValidationCount);
}
