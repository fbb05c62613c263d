/*
 * Sends SMS through any HTTP gateway whose request is described entirely by settings. Template and
 * text sends both funnel into one loop that builds a placeholder dictionary per recipient and
 * makes one HTTP call each. `SendOneAsync` fills the address, headers and body from the settings,
 * sends with a clamped timeout, and hands the status and body to `Evaluate`, which maps the status
 * code to an error kind and optionally checks a status value and reads a message id through JSON
 * paths. `Validate` runs before any call. Credit queries and delivery reports are reported as not
 * supported.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms.Providers;

/// <summary>
/// A gateway described entirely by its settings: the address, method, headers and body of its send
/// call, written with placeholders — <c>{to}</c> (international, +98…), <c>{toNational}</c>
/// (09…), <c>{text}</c>, <c>{sender}</c>, <c>{apiKey}</c>, <c>{template}</c> and
/// <c>{param:Name}</c>. Values are escaped for where they land: URL-escaped in the address,
/// JSON-escaped in a JSON body, form-escaped in a form body. One call is made per recipient. A 2xx
/// answer is a success unless a success path is set, whose value must then match.
/// </summary>
internal sealed partial class HttpSmsProvider(IHttpClientFactory httpClientFactory, ILogger<HttpSmsProvider> logger) : ISmsProvider
{
    /// <summary>
    /// This identifier is also the descriptor's `Id`.
    /// </summary>
    public const string ProviderId = "http";

    /// <summary>
    /// These are the settings keys. The descriptor's fields use the same constants, so what the
    /// settings form stores is exactly what `SendOneAsync` and `Validate` read.
    /// </summary>
    private const string UrlKey = "url";
    private const string MethodKey = "method";
    private const string ContentTypeKey = "contentType";
    private const string BodyKey = "body";
    private const string HeadersKey = "headers";
    private const string ApiKeyKey = "apiKey";
    private const string SenderKey = "sender";
    private const string MessageIdPathKey = "messageIdPath";
    private const string SuccessPathKey = "successPath";
    private const string SuccessValueKey = "successValue";
    private const string TimeoutKey = "timeoutSeconds";

    /// <summary>
    /// Only template and text sending are declared. The other operations below answer "not
    /// supported", which matches these capabilities.
    /// </summary>
    public SmsProviderDescriptor Descriptor { get; } = new()
    {
        Id = ProviderId,
        Title = "درگاه HTTP عمومی",
        Description = "هر سرویس پیامکی که با یک درخواست HTTP پیامک می‌فرستد؛ نشانی، بدنه و سرآیندها با جای‌نگهدارها تعریف می‌شوند.",
        Icon = "bi-globe2",
        Order = 100,
        TemplateIdHelp = "شناسهٔ قالب در سرویس؛ در بدنه یا نشانی با {template} قرار می‌گیرد.",
        Capabilities = SmsProviderCapabilities.SendTemplate | SmsProviderCapabilities.SendText,
        Fields =
        [
            new SmsProviderField { Key = UrlKey, Label = "نشانی ارسال", Type = SmsProviderFieldType.Url, Required = true, Placeholder = "https://sms.example.com/send?to={to}", Help = "جای‌نگهدارها: {to}، {toNational}، {text}، {sender}، {apiKey}، {template}، {param:نام}." },
            new SmsProviderField { Key = MethodKey, Label = "روش", DefaultValue = "POST", Help = "GET یا POST." },
            new SmsProviderField { Key = BodyKey, Label = "بدنهٔ درخواست", Type = SmsProviderFieldType.Multiline, Placeholder = "{\"to\":\"{to}\",\"text\":\"{text}\"}" },
            new SmsProviderField { Key = ApiKeyKey, Label = "کلید API", Type = SmsProviderFieldType.Secret },
            new SmsProviderField { Key = SenderKey, Label = "شمارهٔ فرستنده" },
            new SmsProviderField { Key = ContentTypeKey, Label = "نوع محتوا", DefaultValue = "application/json", Advanced = true },
            new SmsProviderField { Key = HeadersKey, Label = "سرآیندها", Type = SmsProviderFieldType.Multiline, Advanced = true, Placeholder = "Authorization: Bearer {apiKey}", Help = "هر سطر یک سرآیند: «نام: مقدار»." },
            new SmsProviderField { Key = MessageIdPathKey, Label = "مسیر شناسهٔ پیام در پاسخ", Advanced = true, Placeholder = "data.messageId" },
            new SmsProviderField { Key = SuccessPathKey, Label = "مسیر وضعیت در پاسخ", Advanced = true, Placeholder = "status" },
            new SmsProviderField { Key = SuccessValueKey, Label = "مقدار وضعیت موفق", Advanced = true, Placeholder = "1" },
            new SmsProviderField { Key = TimeoutKey, Label = "مهلت پاسخ (ثانیه)", Type = SmsProviderFieldType.Number, DefaultValue = "30", Advanced = true },
        ],
    };

    public Task<Result<SmsDispatchResult>> SendTemplateAsync(SmsProviderSettings settings, SmsTemplateDispatch dispatch, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        // A template send has no text and a null sender, so `Placeholders` falls back to the
        // gateway's configured sender. The template's parameters become `{param:Name}` values.
        return SendAsync(settings, [dispatch.Recipient], text: string.Empty, dispatch.ProviderTemplateId, dispatch.Parameters, sender: null, cancellationToken);
    }

    public Task<Result<SmsDispatchResult>> SendTextAsync(SmsProviderSettings settings, SmsTextDispatch dispatch, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(dispatch);
        // A scheduled send is refused before any call is made, because the gateway request has
        // nothing to carry a send time.
        if (dispatch.SendAtUtc is not null)
        {
            return Task.FromResult(Result.Failure<SmsDispatchResult>(SmsErrors.NotSupported("ارسال زمان‌بندی‌شده")));
        }

        // A text send has no template and no parameters, and the dispatch's line number, when
        // given, replaces the configured sender.
        return SendAsync(settings, dispatch.Recipients, dispatch.Text, template: string.Empty, [], dispatch.LineNumber, cancellationToken);
    }

    /// <summary>Makes the send call with no recipient and no text and reports what the gateway answered.</summary>
    public async Task<Result> TestAsync(SmsProviderSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Validation runs first, so a bad URL or method is reported as misconfiguration instead of
        // surfacing as an exception from `new Uri`.
        if (Validate(settings) is { } problem)
        {
            return Result.Failure(problem);
        }

        // No parameters are added, so any `{param:...}` in the templates stays literal in the test
        // call.
        var values = Placeholders(settings, string.Empty, string.Empty, string.Empty, sender: null, template: string.Empty);
        var answer = await SendOneAsync(settings, values, cancellationToken).ConfigureAwait(false);
        // A message id the test may have read is dropped; only success or failure matters here.
        return answer.IsSuccess ? Result.Success() : Result.Failure(answer.Error);
    }

    public Task<Result<decimal>> GetCreditAsync(SmsProviderSettings settings, CancellationToken cancellationToken)
        => Task.FromResult(Result.Failure<decimal>(SmsErrors.NotSupported("استعلام اعتبار")));

    public Task<Result<IReadOnlyList<SmsDeliveryReport>>> GetDeliveryReportsAsync(SmsProviderSettings settings, IReadOnlyList<string> providerMessageIds, CancellationToken cancellationToken)
        => Task.FromResult(Result.Failure<IReadOnlyList<SmsDeliveryReport>>(SmsErrors.NotSupported("گزارش تحویل")));

    private async Task<Result<SmsDispatchResult>> SendAsync(
        SmsProviderSettings settings, IReadOnlyList<SmsPhoneNumber> recipients, string text, string template,
        IReadOnlyList<SmsParameterValue> parameters, string? sender, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (Validate(settings) is { } problem)
        {
            return Result.Failure<SmsDispatchResult>(problem);
        }

        // An empty recipient list fails before any request is sent.
        if (recipients.Count == 0)
        {
            return Result.Failure<SmsDispatchResult>(SmsErrors.NoRecipients);
        }

        var ids = new List<string>();
        // Recipients are sent one at a time, in order. The first failure ends the loop and returns
        // its error, and calls already made to earlier recipients stay sent.
        foreach (var recipient in recipients)
        {
            var values = Placeholders(settings, recipient.International, recipient.National, text, sender, template);
            foreach (var parameter in parameters)
            {
                // Parameter keys share the dictionary with the built-in keys, and the dictionary
                // ignores case. For example, a parameter named "code" fills `{param:Code}` as
                // well.
                values["param:" + parameter.Name] = parameter.Text;
            }

            var sent = await SendOneAsync(settings, values, cancellationToken).ConfigureAwait(false);
            if (sent.IsFailure)
            {
                return Result.Failure<SmsDispatchResult>(sent.Error);
            }

            // A missing id is stored as an empty string, so positions still line up with
            // recipients.
            ids.Add(sent.Value ?? string.Empty);
        }

        // A single id is reported only for exactly one recipient with a non-empty id.
        // Per-recipient ids are kept only when every one is non-empty. For example, ids "a" and ""
        // give a null single id and an empty list.
        return Result.Success(new SmsDispatchResult
        {
            ProviderMessageId = ids.Count == 1 && ids[0].Length > 0 ? ids[0] : null,
            RecipientMessageIds = ids.All(id => id.Length > 0) ? ids : [],
        });
    }

    /// <summary>The placeholder values of one call to <paramref name="to"/>; the sender defaults to the gateway's own.</summary>
    private static Dictionary<string, string> Placeholders(
        SmsProviderSettings settings, string to, string toNational, string text, string? sender, string template) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["to"] = to,
            ["toNational"] = toNational,
            ["text"] = text,
            ["sender"] = sender ?? settings.Text(SenderKey) ?? string.Empty,
            ["apiKey"] = settings.Text(ApiKeyKey) ?? string.Empty,
            ["template"] = template,
        };

    /// <summary>One call; the value is the message id read from the answer, or null.</summary>
    private async Task<Result<string?>> SendOneAsync(SmsProviderSettings settings, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken)
    {
        // The body's escaping follows the content type. A type containing "json" gets JSON
        // escaping, a form type gets URL escaping, and any other type gets raw values.
        var contentType = settings.Text(ContentTypeKey) ?? "application/json";
        var bodyEscaping = contentType.Contains("json", StringComparison.OrdinalIgnoreCase) ? SmsPlaceholderEscaping.Json
            : contentType.Contains("x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ? SmsPlaceholderEscaping.Url
            : SmsPlaceholderEscaping.None;
        // The URL setting is non-null here only because `Validate` has already run; the callers
        // keep that order. Address values are always URL-escaped.
        var uri = new Uri(Fill(settings.Text(UrlKey)!, values, SmsPlaceholderEscaping.Url));
        var method = new HttpMethod((settings.Text(MethodKey) ?? "POST").Trim().ToUpperInvariant());

        using var request = new HttpRequestMessage(method, uri);
        // Each non-empty line is one header. Trimming also removes the '\r' of Windows line
        // endings. A line with no colon, or one starting with a colon, is skipped. Header values
        // are filled without escaping.
        foreach (var line in (settings.Text(HeadersKey) ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                request.Headers.TryAddWithoutValidation(line[..colon].Trim(), Fill(line[(colon + 1)..].Trim(), values, SmsPlaceholderEscaping.None));
            }
        }

        // A body is attached only for POST and only when a body template is set. A GET never sends
        // one.
        if (method != HttpMethod.Get && settings.Text(BodyKey) is { } body)
        {
            request.Content = new StringContent(Fill(body, values, bodyEscaping), Encoding.UTF8);
            request.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType);
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The configured timeout is kept within 5 to 120 seconds, with 30 passed as the fallback.
        // For example, 2 becomes 5, and 300 becomes 120.
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(settings.Number(TimeoutKey, 30), 5, 120)));
        try
        {
            using var response = await httpClientFactory.CreateClient("zenvavel-sms")
                .SendAsync(request, HttpCompletionOption.ResponseContentRead, timeout.Token).ConfigureAwait(false);
            // The body is read under the same timeout as the request.
            var content = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            return Evaluate(settings, response.StatusCode, content);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Result.Failure<string?>(SmsErrors.ProviderUnreachable("درگاه پیامک در مهلت تعیین‌شده پاسخ نداد."));
        }
        catch (HttpRequestException exception)
        {
            // Only the host is logged, not the full address, which may carry filled-in values.
            logger.LogWarning(exception, "The HTTP SMS gateway at {Host} was unreachable.", uri.Host);
            return Result.Failure<string?>(SmsErrors.ProviderUnreachable($"ارتباط با درگاه پیامک برقرار نشد: {exception.Message}"));
        }
    }

    private static Result<string?> Evaluate(SmsProviderSettings settings, HttpStatusCode status, string content)
    {
        // The order of checks matters. 401 and 403 mean misconfiguration before the general 4xx
        // rule applies, 5xx means unreachable, and anything else outside 2xx is a rejection. For
        // example, 404 becomes a rejection and 503 becomes unreachable.
        var code = (int)status;
        if (code is 401 or 403)
        {
            return Result.Failure<string?>(SmsErrors.Misconfigured($"درگاه پیامک دسترسی را نپذیرفت (کد {code})."));
        }

        if (code >= 500)
        {
            return Result.Failure<string?>(SmsErrors.ProviderUnreachable($"درگاه پیامک با خطای سرور پاسخ داد (کد {code})."));
        }

        if (code is < 200 or >= 300)
        {
            return Result.Failure<string?>(SmsErrors.ProviderRejected($"درگاه پیامک درخواست را نپذیرفت (کد {code})."));
        }

        // A body that is not JSON leaves the root null instead of failing, because a plain 2xx can
        // still be a success.
        JsonElement? root = null;
        try
        {
            using var document = JsonDocument.Parse(content);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }

        // With a success path set, the value at that path must equal the success value, ignoring
        // case, or an empty string when no success value is set. A non-JSON body or a missing path
        // yields null, and null never equals a string, so the send counts as rejected.
        if (settings.Text(SuccessPathKey) is { } successPath)
        {
            var actual = root is { } json ? SmsJsonPath.ReadString(json, successPath) : null;
            if (!string.Equals(actual, settings.Text(SuccessValueKey) ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return Result.Failure<string?>(SmsErrors.ProviderRejected($"درگاه پیامک ارسال را نپذیرفت (وضعیت «{actual}»)."));
            }
        }

        // A message id is read only when an id path is set and the body parsed as JSON; otherwise
        // the result is null.
        return Result.Success(settings.Text(MessageIdPathKey) is { } idPath && root is { } body
            ? SmsJsonPath.ReadString(body, idPath)
            : null);
    }

    private static Error? Validate(SmsProviderSettings settings)
    {
        var url = settings.Text(UrlKey);
        if (url is null)
        {
            return SmsErrors.Misconfigured("نشانی ارسال درگاه وارد نشده است.");
        }

        var probe = Placeholder().Replace(url, "x");
        if (!Uri.TryCreate(probe, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return SmsErrors.Misconfigured($"نشانی «{url}» یک نشانی http یا https معتبر نیست.");
        }

        // The method check uses the same trimming, upper-casing and POST default as
        // `SendOneAsync`, so both agree on what is sent.
        return (settings.Text(MethodKey) ?? "POST").Trim().ToUpperInvariant() is "GET" or "POST"
            ? null
            : SmsErrors.Misconfigured("روش درخواست باید GET یا POST باشد.");
    }

    /// <summary>Replaces each known placeholder with its escaped value; unknown ones are left as written.</summary>
    internal static string Fill(string template, IReadOnlyDictionary<string, string> values, SmsPlaceholderEscaping escaping)
        => Placeholder().Replace(template, match => values.TryGetValue(match.Groups[1].Value, out var value)
            ? Escape(value, escaping)
            : match.Value);

    /// <summary>
    /// For JSON, the value is serialized as a JSON string and its surrounding quotes are removed.
    /// This assumes the placeholder already sits inside quotes in the template.
    /// </summary>
    private static string Escape(string value, SmsPlaceholderEscaping escaping) => escaping switch
    {
        SmsPlaceholderEscaping.Json => JsonSerializer.Serialize(value, SmsPlaceholderJson.Options)[1..^1],
        SmsPlaceholderEscaping.Url => Uri.EscapeDataString(value),
        _ => value,
    };

    /// <summary>
    /// Group 1 is the dictionary key: letters, optionally followed by a colon and a suffix
    /// containing no braces. For example, `{param:code}` gives the key "param:code", while `{1}`
    /// does not match and is left as written.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z]+(?::[^{}]+)?)\}")]
    private static partial Regex Placeholder();
}
