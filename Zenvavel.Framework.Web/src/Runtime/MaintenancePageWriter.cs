/*
 * Answers a request that the maintenance gate has refused, either with a themed Razor view or with
 * a small JSON envelope. WriteAsync first builds a MaintenancePageModel from the policy and mode,
 * then sets the status and caching headers. It then branches: AJAX calls, /api paths and JSON-only
 * Accept headers get JSON, and every other request gets a ComingSoon or Maintenance view. When no
 * view is found or rendering throws, a self-contained HTML string is served instead. Nothing is
 * written once the response has started, and site branding is read under a two-second limit and
 * dropped on any failure.
 */
using System.Globalization;
using System.Net.Mime;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Web.Mvc;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>Renders the branded maintenance or “coming soon” surface.</summary>
public sealed class MaintenancePageWriter
{
    /// <summary>
    /// These are the default title and headline for each mode, used by Coalesce when the policy
    /// leaves the value null, empty or whitespace.
    /// </summary>
    private const string DefaultMaintenanceTitle = "سایت در حال به‌روزرسانی است";
    private const string DefaultMaintenanceHeadline = "به‌زودی برمی‌گردیم";
    private const string DefaultComingSoonTitle = "به‌زودی";
    private const string DefaultComingSoonHeadline = "به‌زودی اینجا خواهیم بود";

    /// <summary>
    /// Web defaults give the envelope camelCase property names, so EndsAtUtc is serialized as
    /// endsAtUtc.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson =
        new(JsonSerializerDefaults.Web);

    private readonly IRazorViewEngine viewEngine;
    private readonly ITempDataProvider tempDataProvider;
    private readonly IModelMetadataProvider modelMetadata;
    private readonly IOptions<MvcViewOptions> viewOptions;
    private readonly ILogger<MaintenancePageWriter> logger;

    public MaintenancePageWriter(
        IRazorViewEngine viewEngine,
        ITempDataProvider tempDataProvider,
        IModelMetadataProvider modelMetadata,
        IOptions<MvcViewOptions> viewOptions,
        ILogger<MaintenancePageWriter> logger)
    {
        this.viewEngine = viewEngine;
        this.tempDataProvider = tempDataProvider;
        this.modelMetadata = modelMetadata;
        this.viewOptions = viewOptions;
        this.logger = logger;
    }

    /// <summary>Writes the surface, complete with status, policy headers and either HTML or JSON.</summary>
    public async Task WriteAsync(
        HttpContext context,
        MaintenancePolicy policy,
        MaintenanceMode mode,
        bool isPreview = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        // Status and headers can no longer be changed once sent, so a started response is left as
        // it is instead of being given a second answer.
        if (context.Response.HasStarted)
        {
            return;
        }

        var model = await BuildModelAsync(context, policy, mode, isPreview).ConfigureAwait(false);
        // Headers are set before the JSON/HTML branch, so both bodies carry the same status,
        // Retry-After and no-store caching.
        PrepareResponse(context, model, policy);

        if (WantsJson(context))
        {
            await WriteJsonAsync(context, model).ConfigureAwait(false);
            return;
        }

        // A null result means either that no view was found or that rendering threw; in both cases
        // the built-in page is served.
        var html = await RenderAsync(context, model).ConfigureAwait(false) ?? FallbackPage(model);
        await WriteHtmlAsync(context, html).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the single model that the view, the fallback page and the JSON envelope all read
    /// from, without touching the response.
    /// </summary>
    public async ValueTask<MaintenancePageModel> BuildModelAsync(
        HttpContext context,
        MaintenancePolicy policy,
        MaintenanceMode mode,
        bool isPreview = false)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(policy);
        var isMaintenance = mode == MaintenanceMode.Maintenance;
        var siteName = await ReadSiteNameAsync(context).ConfigureAwait(false);
        // The countdown end is kept only when the countdown is enabled and the end is still in the
        // future. An EndsAtUtc from ten minutes ago therefore becomes null.
        DateTime? endsAtUtc = policy.ShowCountdown && policy.EndsAtUtc is { } end && end > DateTime.UtcNow
            ? end
            : null;
        // Maintenance answers 503 and refreshes after RetryAfterSeconds clamped to 0..3600, so
        // 7200 becomes 3600 and -5 becomes 0. ComingSoon answers 200 with a refresh of 0, which
        // the fallback page treats as no refresh.
        return new MaintenancePageModel
        {
            Mode = mode,
            StatusCode = isMaintenance ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status200OK,
            Title = Coalesce(policy.Title, isMaintenance ? DefaultMaintenanceTitle : DefaultComingSoonTitle),
            Headline = Coalesce(policy.Headline, isMaintenance ? DefaultMaintenanceHeadline : DefaultComingSoonHeadline),
            MessageHtml = policy.MessageHtml,
            SiteName = siteName,
            LogoUrl = policy.LogoUrl,
            BackgroundImageUrl = policy.BackgroundImageUrl,
            EndsAtUtc = endsAtUtc,
            ContactEmail = policy.ContactEmail,
            ContactPhone = policy.ContactPhone,
            Links = policy.Links,
            CustomCss = policy.CustomCss,
            FooterNote = policy.FooterNote,
            RefreshSeconds = isMaintenance ? Math.Clamp(policy.RetryAfterSeconds, 0, 3600) : 0,
            IsPreview = isPreview,
        };
    }

    private static async ValueTask<string?> ReadSiteNameAsync(HttpContext context)
    {
        // Branding is decoration. A site table that cannot be read during a maintenance is not
        // a reason to withhold it — the visitor sees the generic title instead.
        try
        {
            // The metadata provider is preferred. If none is registered, the name comes from the
            // scoped site context, or null when neither service exists.
            if (context.RequestServices.GetService<ISiteMetadataProvider>() is { } metadata)
            {
                // The token is linked, so either the visitor leaving or the two-second timer
                // cancels the lookup. The resulting exception is caught below and yields null.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                return (await metadata.GetAsync(timeout.Token).ConfigureAwait(false)).Name;
            }

            return context.RequestServices.GetService<ISiteContext>()?.Name;
        }
        catch (Exception)
        {
            // Branding is decoration; the generic title is enough.
            return null;
        }
    }

    /// <summary>true for AJAX, API or JSON-only callers; those get an envelope, not HTML.</summary>
    public static bool WantsJson(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var request = context.Request;
        // The original path is used so that a re-executed error page still classifies the caller
        // by its own path. StartsWithSegments matches /api and /api/orders but not /apix.
        if (request.IsAjaxRequest() || new PathString(OriginalPath(context)).StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // For example, "application/json" gives true, while "text/html, application/json" gives
        // false because a caller that lists HTML gets the page. An empty Accept header gives
        // false.
        var accept = request.Headers.Accept.ToString();
        return accept.Contains("/json", StringComparison.OrdinalIgnoreCase)
            && !accept.Contains("text/html", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The caller's own path: after a re-execute (status code or exception page) the request path is the error page's.</summary>
    internal static string? OriginalPath(HttpContext context) =>
        context.Features.Get<Microsoft.AspNetCore.Diagnostics.IStatusCodeReExecuteFeature>()?.OriginalPath
        ?? context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerPathFeature>()?.Path
        ?? context.Request.Path.Value;

    /// <summary>
    /// Applies the status, cache and robots headers; previews always get 200 whatever the mode.
    /// </summary>
    private static void PrepareResponse(HttpContext context, MaintenancePageModel model, MaintenancePolicy policy)
    {
        var response = context.Response;

        // A preview proves nothing if proxies and browsers keep an earlier answer around.
        // Unprimed caches otherwise keep serving the surface after a newer preview or policy
        // has taken effect, especially when an upstream stamps its own validator onto the body.
        response.StatusCode = model.IsPreview ? StatusCodes.Status200OK : model.StatusCode;
        // The length is cleared because any earlier value described a different body. The JSON and
        // HTML writers set it again to the exact byte count.
        response.ContentLength = null;
        // Validators are removed so no earlier ETag or Last-Modified is attached to this surface.
        response.Headers.Remove(HeaderNames.ETag);
        response.Headers.Remove(HeaderNames.LastModified);

        // A preview gets only noindex. A real maintenance answer also gets Retry-After clamped to
        // 5..86400, so 0 becomes 5 and 100000 becomes 86400, a wider range than the 0..3600 used
        // for the page refresh.
        if (model.IsPreview)
        {
            response.Headers["X-Robots-Tag"] = "noindex";
        }
        else if (model.IsMaintenance)
        {
            // Retry-After asks robots not to discard us; X-Robots-Tag keeps this page out of the index.
            response.Headers.RetryAfter = Math.Clamp(policy.RetryAfterSeconds, 5, 86_400)
                .ToString(CultureInfo.InvariantCulture);
            response.Headers["X-Robots-Tag"] = "noindex";
        }

        response.Headers.CacheControl = "no-store, no-cache, must-revalidate, max-age=0";
        response.Headers.Pragma = "no-cache";
    }

    private async Task<string?> RenderAsync(HttpContext context, MaintenancePageModel model)
    {
        // The synthetic route values make the view engine resolve its controller-based locations
        // as if the request were a Maintenance controller's Index action.
        var actionContext = new ActionContext(
            context,
            new RouteData { Values = { ["controller"] = "Maintenance", ["action"] = "Index" } },
            new ActionDescriptor());

        try
        {
            var view = FindView(actionContext, model);
            if (view is null)
            {
                return null;
            }

            // A typed dictionary lets a view declare MaintenancePageModel as its model.
            var viewData = new ViewDataDictionary<MaintenancePageModel>(modelMetadata, new ModelStateDictionary())
            {
                Model = model,
            };
            // The shared layout reads ViewData["Title"]; without it the surface ships the site's default title.
            viewData["Title"] = model.Title;
            // Output is rendered into a string first, so a view that throws partway has written
            // nothing to the response and the fallback can still be sent.
            await using var writer = new StringWriter();
            var viewContext = new ViewContext(
                actionContext,
                view,
                viewData,
                new TempDataDictionary(context, tempDataProvider),
                writer,
                viewOptions.Value.HtmlHelperOptions);
            await view.RenderAsync(viewContext).ConfigureAwait(false);
            return writer.ToString();
        }
        catch (Exception exception)
        {
            // A theme that fails to render must not turn the maintenance answer into an error page.
            logger.LogError(exception, "The maintenance page could not be rendered; the built-in page was served instead.");
            return null;
        }
    }

    private IView? FindView(ActionContext actionContext, MaintenancePageModel model)
    {
        // Candidates are tried in order, and the first one the engine finds wins.
        foreach (var candidate in ViewNames(model.Mode))
        {
            var result = viewEngine.FindView(actionContext, candidate, isMainPage: true);
            if (result.Success)
            {
                return result.View;
            }
        }

        return null;
    }

    /// <summary>
    /// ComingSoon tries the ComingSoon view and then Maintenance; any other mode tries only
    /// Maintenance.
    /// </summary>
    private static IEnumerable<string> ViewNames(MaintenanceMode mode)
    {
        // “Come back later” and “not yet started” are different messages; a single Maintenance.cshtml
        // could only say the first.
        if (mode == MaintenanceMode.ComingSoon)
        {
            yield return "ComingSoon";
        }

        yield return "Maintenance";
    }

    private static Task WriteJsonAsync(HttpContext context, MaintenancePageModel model)
    {
        // Success and Maintenance are fixed. RetryAfter carries the refresh seconds, so it is 0
        // for ComingSoon. Status repeats the model's code even though a preview's HTTP status is
        // 200.
        var payload = new MaintenanceEnvelope(
            Success: false,
            Maintenance: true,
            Mode: model.Mode.ToString(),
            Message: model.Headline,
            Status: model.StatusCode,
            EndsAtUtc: model.EndsAtUtc,
            RetryAfter: model.RefreshSeconds);
        context.Response.ContentType = "application/json; charset=utf-8";
        // Serializing to a byte array first lets ContentLength be exact before anything is
        // written.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, EnvelopeJson);
        context.Response.ContentLength = body.Length;
        return context.Response.Body.WriteAsync(body, context.RequestAborted).AsTask();
    }

    private static Task WriteHtmlAsync(HttpContext context, string html)
    {
        // The bytes are UTF-8 to match the charset declared on the next line.
        var body = Encoding.UTF8.GetBytes(html);
        context.Response.ContentType = "text/html; charset=utf-8";
        // Buffered to completion, so the response can say how long it is — and does.
        context.Response.ContentLength = body.Length;
        return context.Response.Body.WriteAsync(body, context.RequestAborted).AsTask();
    }

    /// <summary>The dependency-free surface used when the theme cannot render.</summary>
    public static string FallbackPage(MaintenancePageModel model)
    {
        // Builds a right-to-left "fa" document with inline styles only, so it needs no views,
        // layouts or static files.
        ArgumentNullException.ThrowIfNull(model);
        var encoder = HtmlEncoder.Default;
        var builder = new StringBuilder(1024);
        builder.Append("<!DOCTYPE html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\" />")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
        if (model.NoIndex)
        {
            builder.Append("<meta name=\"robots\" content=\"noindex\" />");
        }

        if (model.RefreshSeconds > 0)
        {
            // Invariant culture keeps the seconds as plain ASCII digits in the attribute.
            builder.Append(CultureInfo.InvariantCulture,
                $"<meta http-equiv=\"refresh\" content=\"{model.RefreshSeconds}\" />");
        }

        // Each model string placed in the page is HTML-encoded. MessageHtml, CustomCss, Links and
        // the image URLs are not used here.
        builder.Append("<title>").Append(encoder.Encode(model.Title)).Append("</title>")
            .Append("<style>body{margin:0;min-height:100vh;display:flex;align-items:center;")
            .Append("justify-content:center;background:#f5f6f8;color:#1f2937;font-family:Tahoma,system-ui,sans-serif}")
            .Append("main{max-width:34rem;padding:2.5rem;text-align:center}")
            .Append("h1{font-size:1.5rem;margin:0 0 .75rem}p{margin:.5rem 0;line-height:2;color:#4b5563}")
            .Append("a{color:#0b6280}</style></head><body><main>")
            .Append("<h1>").Append(encoder.Encode(model.Headline)).Append("</h1>");
        if (!string.IsNullOrWhiteSpace(model.SiteName))
        {
            builder.Append("<p>").Append(encoder.Encode(model.SiteName)).Append("</p>");
        }

        if (!string.IsNullOrWhiteSpace(model.ContactEmail))
        {
            // The address is encoded both inside the href attribute and in the link text.
            builder.Append("<p><a href=\"mailto:").Append(encoder.Encode(model.ContactEmail)).Append("\">")
                .Append(encoder.Encode(model.ContactEmail)).Append("</a></p>");
        }

        return builder.Append("</main></body></html>").ToString();
    }

    /// <summary>
    /// Whitespace-only input counts as missing, so "  " falls back to the default.
    /// </summary>
    private static string Coalesce(string? candidate, string fallback)
        => string.IsNullOrWhiteSpace(candidate) ? fallback : candidate!;

    /// <summary>The refusal an API client reads instead of an HTML page that decodes to null.</summary>
    private sealed record MaintenanceEnvelope(
        bool Success,
        bool Maintenance,
        string Mode,
        string Message,
        int Status,
        DateTime? EndsAtUtc,
        int RetryAfter);
}
