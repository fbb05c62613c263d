/*
 * Implements the sms.ir gateway behind ISmsProvider. Each public operation checks its arguments,
 * hand-builds a JSON body where one is needed, and passes method, path and body to the private
 * SendAsync. SendAsync reads the API key, base URL and timeout from the settings, sends the
 * request through the named "zenvavel-sms" HttpClient and hands the raw reply to Evaluate.
 * Evaluate returns either the parsed root element or a typed SmsErrors failure, so the public
 * methods only read fields from that element through SmsJsonPath. Scheduled times become Tehran
 * wall-clock text through a lazily resolved time zone shared by all instances.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms.Providers;

/// <summary>
/// ارائه‌دهندهٔ <b>sms.ir</b> — ارسال سریع با قالب، متن آزاد، <b>ارسال گروهی</b> (با پشتیبانی از
/// زمان‌بندی)، گزارش تحویل، لغو ارسال زمان‌بندی‌شده، اعتبار و فهرست خطوط.
/// </summary>
/// <remarks>
/// <para>
/// <b>زمان:</b> sms.ir زمان ارسال را بدون منطقهٔ زمانی و به ساعت تهران می‌پذیرد.
/// </para>
/// </remarks>
internal sealed class SmsIrProvider(IHttpClientFactory httpClientFactory, ILogger<SmsIrProvider> logger)
    : ISmsProvider
{
    /// <summary>شناسهٔ ثابت درگاه را نگه می‌دارد.</summary>
    public const string ProviderId = "smsir";

    /// <summary>
    /// These keys serve both as the Fields keys in Descriptor and as the names read back through
    /// settings.Text and settings.Number, so changing one stops stored values from being found.
    /// </summary>
    private const string ApiKeyKey = "apiKey";
    private const string LineNumberKey = "lineNumber";
    private const string BaseUrlKey = "baseUrl";
    private const string TimeoutKey = "timeoutSeconds";

    private const string DefaultBaseUrl = "https://api.sms.ir";

    /// <summary>
    /// Evaluate compares the reply's "status" field, read as text, against the invariant string
    /// form of this value.
    /// </summary>
    private const int SuccessStatus = 1;

    /// <summary>
    /// منطقهٔ زمانی تهران. اگر هیچ‌یک از شناسه‌های سیستمی پیدا نشود، یک منطقهٔ زمانی ثابت
    /// با انحراف ۳:۳۰ ساخته می‌شود تا ساخت وهله شکست نخورد.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo> TehranTimeZone = new(() =>
    {
        // The IANA id is tried first and the Windows id second, so the lookup can succeed on
        // either kind of host.
        foreach (string id in new[] { "Asia/Tehran", "Iran Standard Time" })
        {
            // Both exception types are swallowed so that the loop moves on to the next id instead
            // of failing the Lazy initializer.
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
            }
            catch (InvalidTimeZoneException)
            {
            }
        }

        // This fallback has a fixed offset and no adjustment rules.
        return TimeZoneInfo.CreateCustomTimeZone("Zenvavel/Tehran",
            TimeSpan.FromMinutes(210), "Tehran", "Tehran");
    });

    /// <inheritdoc />
    public SmsProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        Title = "sms.ir",
        Description =
            "درگاه پیامک sms.ir — ارسال سریع با قالب، گزارش تحویل، اعتبار و فهرست خطوط.",
        Icon = "bi-chat-square-text",
        Order = 10,
        DocumentationUrl = "https://sms.ir/rest-api/",
        TemplateIdHelp = "عدد قالبی که در پنل sms.ir در بخش «ارسال سریع» ساخته‌اید.",
        // sms.ir همهٔ قابلیت‌ها را دارد.
        Capabilities = SmsProviderCapabilities.All,
        Fields =
        [
            new SmsProviderField
            {
                // This is the only field marked Required, and every call through SendAsync fails
                // without it.
                Key = ApiKeyKey,
                Label = "کلید API",
                Type = SmsProviderFieldType.Secret,
                Required = true,
                Help = "از پنل sms.ir، بخش «توسعه‌دهندگان ← کلید API».",
            },
            new SmsProviderField
            {
                Key = LineNumberKey,
                Label = "شمارهٔ خط",
                Placeholder = "30004505000017",
                Help = "برای ارسال متن آزاد لازم است. ارسال با قالب به آن نیازی ندارد.",
            },
            new SmsProviderField
            {
                Key = BaseUrlKey,
                Label = "آدرس پایهٔ API",
                Type = SmsProviderFieldType.Url,
                DefaultValue = DefaultBaseUrl,
                Advanced = true,
            },
            new SmsProviderField
            {
                Key = TimeoutKey,
                Label = "مهلت پاسخ (ثانیه)",
                Type = SmsProviderFieldType.Number,
                DefaultValue = "30",
                Advanced = true,
            },
        ],
    };

    /// <inheritdoc />
    public async Task<Result<SmsDispatchResult>> SendTemplateAsync(
        SmsProviderSettings settings,
        SmsTemplateDispatch dispatch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(dispatch);

        // The template id must parse as an invariant integer: "12345" passes, while "12a", an
        // empty string or null returns Misconfigured before any HTTP call.
        if (!int.TryParse(dispatch.ProviderTemplateId, CultureInfo.InvariantCulture, out int templateId))
        {
            return Result.Failure<SmsDispatchResult>(SmsErrors.Misconfigured(
                $"شناسهٔ قالب sms.ir باید عدد باشد؛ مقدار «{dispatch.ProviderTemplateId}» ثبت شده است."));
        }

        // The body is assembled by hand, so every string goes through Json for quoting and
        // escaping and numbers are written in invariant form. Two parameters yield
        // {"mobile":"…","templateId":12345,"parameters":[{"name":…,"value":…},{…}]}.
        StringBuilder body = new StringBuilder()
            .Append("{\"mobile\":").Append(Json(dispatch.Recipient.National))
            .Append(",\"templateId\":").Append(templateId.ToString(CultureInfo.InvariantCulture))
            .Append(",\"parameters\":[");
        for (int i = 0; i < dispatch.Parameters.Count; i++)
        {
            // A comma goes before every element except the first, so an empty parameter list
            // produces "parameters":[].
            if (i > 0)
            {
                body.Append(',');
            }

            body.Append("{\"name\":").Append(Json(dispatch.Parameters[i].Name))
                .Append(",\"value\":").Append(Json(dispatch.Parameters[i].Text))
                .Append('}');
        }

        body.Append("]}");

        // Any transport or rejection failure is returned unchanged with its original error.
        Result<JsonElement> response = await SendAsync(settings, HttpMethod.Post, "/v1/send/verify",
            body.ToString(), cancellationToken).ConfigureAwait(false);

        if (response.IsFailure)
        {
            return Result.Failure<SmsDispatchResult>(response.Error);
        }

        return Result.Success(new SmsDispatchResult
        {
            ProviderMessageId = SmsJsonPath.ReadString(response.Value, "data.messageId"),
            Cost = SmsJsonPath.ReadDecimal(response.Value, "data.cost"),
        });
    }

    /// <inheritdoc />
    public async Task<Result<SmsDispatchResult>> SendTextAsync(
        SmsProviderSettings settings,
        SmsTextDispatch dispatch,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(dispatch);

        // An empty recipient list is rejected here, before any request is built.
        if (dispatch.Recipients.Count == 0)
        {
            return Result.Failure<SmsDispatchResult>(SmsErrors.NoRecipients);
        }

        // A line number on the dispatch takes precedence over the one in the provider settings.
        string? lineNumber = dispatch.LineNumber ?? settings.Text(LineNumberKey);
        if (lineNumber is null)
        {
            return Result.Failure<SmsDispatchResult>(SmsErrors.Misconfigured(
                "ارسال متن آزاد در sms.ir به شمارهٔ خط نیاز دارد؛ آن را در تنظیمات درگاه وارد کنید."));
        }

        StringBuilder body = new StringBuilder()
            .Append("{\"lineNumber\":").Append(Json(lineNumber))
            .Append(",\"messageText\":").Append(Json(dispatch.Text))
            .Append(",\"mobiles\":[");
        for (int i = 0; i < dispatch.Recipients.Count; i++)
        {
            if (i > 0)
            {
                body.Append(',');
            }

            body.Append(Json(dispatch.Recipients[i].National));
        }

        body.Append(']');
        // Without SendAtUtc the field is written as JSON null. Otherwise the moment becomes Tehran
        // wall-clock text: 08:00 UTC becomes "…T11:30:00" under a +3:30 offset.
        body.Append(",\"sendDateTime\":")
            .Append(dispatch.SendAtUtc is { } moment ? Json(ToTehranIso(moment)) : "null");
        body.Append('}');

        Result<JsonElement> response = await SendAsync(settings, HttpMethod.Post, "/v1/send/bulk",
            body.ToString(), cancellationToken).ConfigureAwait(false);

        if (response.IsFailure)
        {
            return Result.Failure<SmsDispatchResult>(response.Error);
        }

        // Only non-empty ids are kept. If data.messageIds is missing or is not an array, the list
        // stays empty and ProviderMessageId becomes null.
        List<string> messageIds = [];
        if (SmsJsonPath.TryRead(response.Value, "data.messageIds", out JsonElement idsElement)
            && idsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement element in idsElement.EnumerateArray())
            {
                string? id = SmsJsonPath.AsString(element);
                if (id is { Length: > 0 })
                {
                    messageIds.Add(id);
                }
            }
        }

        return Result.Success(new SmsDispatchResult
        {
            BatchId = SmsJsonPath.ReadString(response.Value, "data.packId"),
            ProviderMessageId = messageIds.FirstOrDefault(),
            RecipientMessageIds = messageIds,
            Cost = SmsJsonPath.ReadDecimal(response.Value, "data.cost"),
        });
    }

    /// <inheritdoc />
    public async Task<Result> TestAsync(
        SmsProviderSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // The key is checked here to give a shorter message; SendAsync would also reject a missing
        // key.
        if (settings.Text(ApiKeyKey) is null)
        {
            return Result.Failure(SmsErrors.Misconfigured("کلید API را وارد کنید."));
        }

        // The credit lookup serves as the connection test, so any failure from it, including a
        // rejected key, becomes the test result.
        Result<decimal> credit = await GetCreditAsync(settings, cancellationToken).ConfigureAwait(false);
        return credit.IsSuccess ? Result.Success() : Result.Failure(credit.Error);
    }

    /// <inheritdoc />
    public async Task<Result<decimal>> GetCreditAsync(
        SmsProviderSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        Result<JsonElement> response = await SendAsync(settings, HttpMethod.Get, "/v1/credit",
            null, cancellationToken).ConfigureAwait(false);
        if (response.IsFailure)
        {
            return Result.Failure<decimal>(response.Error);
        }

        // «data» خودِ مقدار اعتبار است.
        return SmsJsonPath.ReadDecimal(response.Value, "data") is { } value
            ? Result.Success(value)
            : Result.Failure<decimal>(SmsErrors.ProviderRejected(
                "مقدار اعتبار در پاسخ sms.ir پیدا نشد."));
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<string>>> GetLinesAsync(
        SmsProviderSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);

        Result<JsonElement> response = await SendAsync(settings, HttpMethod.Get, "/v1/line",
            null, cancellationToken).ConfigureAwait(false);
        if (response.IsFailure)
        {
            return Result.Failure<IReadOnlyList<string>>(response.Error);
        }

        List<string> numbers = [];
        // Each array item is read as a string and empty ones are dropped. A missing or non-array
        // "data" still returns success with an empty list.
        if (SmsJsonPath.TryRead(response.Value, "data", out JsonElement element)
            && element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                string? number = SmsJsonPath.AsString(item);
                if (number is { Length: > 0 })
                {
                    numbers.Add(number);
                }
            }
        }

        return Result.Success<IReadOnlyList<string>>(numbers);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<SmsDeliveryReport>>> GetDeliveryReportsAsync(
        SmsProviderSettings settings,
        IReadOnlyList<string> providerMessageIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(providerMessageIds);

        // The ids are looked up one request at a time, in input order.
        List<SmsDeliveryReport> reports = new(providerMessageIds.Count);
        foreach (string messageId in providerMessageIds)
        {
            // Cancellation between lookups throws instead of returning the reports gathered so
            // far.
            cancellationToken.ThrowIfCancellationRequested();

            // Escaping keeps an id containing "/" or "?" inside a single path segment.
            Result<JsonElement> response = await SendAsync(settings, HttpMethod.Get,
                "/v1/send/" + Uri.EscapeDataString(messageId), null, cancellationToken)
                .ConfigureAwait(false);
            if (response.IsFailure)
            {
                // A failed lookup is left out, so the list can be shorter than the input, and the
                // method still returns success even when every lookup fails.
                continue;
            }

            string? state = SmsJsonPath.ReadString(response.Value, "data.deliveryState");
            string? deliveredAt = SmsJsonPath.ReadString(response.Value, "data.deliveryDateTime");

            // The delivery time is parsed with the invariant culture and treated as UTC when it
            // has no offset. A missing or unparseable value gives null.
            reports.Add(new SmsDeliveryReport(messageId,
                MapDeliveryState(state),
                DateTimeOffset.TryParse(deliveredAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ? parsed : null,
                DescribeDeliveryState(state)));
        }

        return Result.Success<IReadOnlyList<SmsDeliveryReport>>(reports);
    }

    /// <inheritdoc />
    public async Task<Result> CancelScheduledAsync(
        SmsProviderSettings settings, string batchId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A blank batch id throws ArgumentException instead of returning a Result failure.
        ArgumentException.ThrowIfNullOrWhiteSpace(batchId);

        // Success here only means that Evaluate found a success status in the reply body.
        Result<JsonElement> response = await SendAsync(settings, HttpMethod.Delete,
            "/v1/send/scheduled/" + Uri.EscapeDataString(batchId), null, cancellationToken)
            .ConfigureAwait(false);
        return response.IsSuccess ? Result.Success() : Result.Failure(response.Error);
    }

    /// <summary>کد وضعیت تحویل sms.ir را به تقسیم‌بندی مشترک نگاشت می‌کند.</summary>
    /// <remarks>
    /// نگاشت: <c>1→Delivered</c>، <c>2→Undelivered</c>، <c>3→Pending</c>،
    /// <c>4→Failed</c>، <c>5→Submitted</c>، <c>6→Failed</c>، <c>7→Blocked</c>.
    /// </remarks>
    private static SmsDeliveryState MapDeliveryState(string? raw) => raw switch
    {
        "1" => SmsDeliveryState.Delivered,
        "2" => SmsDeliveryState.Undelivered,
        "3" => SmsDeliveryState.Pending,
        "4" => SmsDeliveryState.Failed,
        "5" => SmsDeliveryState.Submitted,
        "6" => SmsDeliveryState.Failed,
        "7" => SmsDeliveryState.Blocked,
        _ => SmsDeliveryState.Unknown,
    };

    /// <summary>معنای کد تحویل sms.ir را به فارسی می‌دهد.</summary>
    private static string? DescribeDeliveryState(string? raw) => raw switch
    {
        "1" => "رسیده به گوشی",
        "2" => "نرسیده به گوشی",
        "3" => "در حال پردازش",
        "4" => "ارسال‌نشده به اپراتور",
        "5" => "ارسال‌شده به اپراتور",
        "6" => "خطا در ارسال",
        "7" => "شمارهٔ مسدود (بلک‌لیست)",
        _ => null,
    };

    /// <summary>
    /// All public operations funnel their calls through this method. It returns the parsed reply
    /// root or an SmsErrors failure, and rethrows only cancellation requested by the caller.
    /// </summary>
    private async Task<Result<JsonElement>> SendAsync(
        SmsProviderSettings settings, HttpMethod method, string path,
        string? body, CancellationToken cancellationToken)
    {
        // A missing key returns Misconfigured before any URL is built or request is sent.
        string? apiKey = settings.Text(ApiKeyKey);
        if (apiKey is null)
        {
            return Result.Failure<JsonElement>(
                SmsErrors.Misconfigured("کلید API درگاه sms.ir وارد نشده است."));
        }

        string baseUrl = (settings.Text(BaseUrlKey) ?? DefaultBaseUrl).TrimEnd('/');
        // A base URL that does not form an absolute URI is reported as Misconfigured rather than
        // throwing.
        if (!Uri.TryCreate(baseUrl + path, UriKind.Absolute, out Uri? uri))
        {
            return Result.Failure<JsonElement>(
                SmsErrors.Misconfigured($"آدرس پایهٔ «{baseUrl}» معتبر نیست."));
        }

        using HttpRequestMessage request = new(method, uri);
        // هدر X-API-KEY همهٔ نقاط پایانی را می‌پوشاند.
        request.Headers.TryAddWithoutValidation("X-API-KEY", apiKey);
        // TryAddWithoutValidation adds these headers without the typed header parsing.
        request.Headers.TryAddWithoutValidation("Accept", "application/json");
        if (body is not null)
        {
            // Only the send operations pass a body; the GET and DELETE calls send no content.
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        using CancellationTokenSource timeout = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        // The setting defaults to 30 seconds and is clamped, so 2 becomes 5 and 300 becomes 120.
        // The source is linked to the caller's token, so either one cancels the request.
        timeout.CancelAfter(TimeSpan.FromSeconds(
            Math.Clamp(settings.Number(TimeoutKey, 30), 5, 120)));

        // ResponseContentRead buffers the whole body before SendAsync completes, so the read below
        // works on data already received.
        try
        {
            using HttpResponseMessage response = await httpClientFactory.CreateClient("zenvavel-sms")
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token)
                .ConfigureAwait(false);

            // The body is read whatever the HTTP status, because Evaluate decides success from its
            // contents.
            string content = await response.Content.ReadAsStringAsync(timeout.Token)
                .ConfigureAwait(false);
            return Evaluate(response.StatusCode, content);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets the caller's own cancellation propagate, and only a timeout is
            // turned into ProviderUnreachable.
            return Result.Failure<JsonElement>(
                SmsErrors.ProviderUnreachable("sms.ir در مهلت تعیین‌شده پاسخ نداد."));
        }
        catch (HttpRequestException exception)
        {
            // The logged URI carries no key, since the key travels only in the X-API-KEY header.
            logger.LogWarning(exception, "sms.ir was unreachable at {Uri}.", uri);
            return Result.Failure<JsonElement>(
                SmsErrors.ProviderUnreachable($"ارتباط با sms.ir برقرار نشد: {exception.Message}"));
        }
    }

    /// <summary>پاسخ بدنه‌دار را ارزیابی می‌کند.</summary>
    private static Result<JsonElement> Evaluate(HttpStatusCode statusCode, string content)
    {
        // Success depends on the JSON "status" field alone, so an HTTP 200 with another status is
        // still a failure.
        JsonElement root;
        try
        {
            using JsonDocument document = JsonDocument.Parse(content);
            // Clone copies the element out of the document, which is disposed at the end of the
            // using block.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            // A body that is not JSON, such as an HTML error page, is reported as unreachable
            // together with the numeric HTTP code.
            return Result.Failure<JsonElement>(SmsErrors.ProviderUnreachable(
                $"پاسخ sms.ir قابل خواندن نبود (کد {(int)statusCode})."));
        }

        // The status is compared as text, so a numeric 1 and a string "1" both count only if
        // SmsJsonPath.ReadString renders them the same way.
        if (SmsJsonPath.ReadString(root, "status") == SuccessStatus.ToString(CultureInfo.InvariantCulture))
        {
            return Result.Success(root);
        }

        string? message = SmsJsonPath.ReadString(root, "message");
        // The service's own message is preferred. The generic HTTP status text is used only when
        // that message is absent or blank.
        string description = string.IsNullOrWhiteSpace(message) ? DescribeHttpStatus(statusCode) : message;

        // A 401 is classed as Misconfigured because it points at the stored key. Every other
        // refusal becomes ProviderRejected.
        return statusCode == HttpStatusCode.Unauthorized
            ? Result.Failure<JsonElement>(SmsErrors.Misconfigured($"sms.ir کلید API را نپذیرفت: {description}"))
            : Result.Failure<JsonElement>(SmsErrors.ProviderRejected(
                $"sms.ir درخواست را نپذیرفت: {description}"));
    }

    /// <summary>کد وضعیت نقشه‌شده در مستند sms.ir را به فارسی برمی‌گرداند.</summary>
    private static string DescribeHttpStatus(HttpStatusCode statusCode) => statusCode switch
    {
        HttpStatusCode.BadRequest => "خطای منطقی در درخواست (کد ۴۰۰).",
        HttpStatusCode.Unauthorized => "کلید API نامعتبر است (کد ۴۰۱).",
        HttpStatusCode.TooManyRequests => "تعداد درخواست‌ها از حد مجاز گذشت (کد ۴۲۹).",
        _ => $"کد وضعیت {(int)statusCode}.",
    };

    /// <summary>مقدار متنی را به JSON رشته‌ای تبدیل می‌کند.</summary>
    private static string Json(string value) =>
        JsonSerializer.Serialize(value ?? string.Empty, SmsPlaceholderJson.Options);

    /// <summary>
    /// لحظهٔ سررسید را به ساعت دیواری تهران تبدیل می‌کند.
    /// </summary>
    /// <remarks>
    /// sms.ir زمان را بدون منطقهٔ زمانی می‌خواهد؛ پس این تبدیل صریح به منطقهٔ زمانی
    /// تهران انجام می‌شود تا درگاه همیشه ساعت دیواری را ببیند.
    /// </remarks>
    private static string ToTehranIso(DateTimeOffset moment) =>
        TimeZoneInfo.ConvertTime(moment, TehranTimeZone.Value)
            .ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
}
