/*
 * Turns a status code and an optional exception into the error answer. WriteAsync takes the error
 * policy from ReadPolicyAsync unless one is passed and builds one ErrorPageModel in
 * BuildModelAsync. It then answers with JSON when MaintenancePageWriter.WantsJson says so, else
 * the PanelError view through TryRenderViewAsync, else an inline HTML page. MayShowDetailsAsync
 * decides whether the exception's type, message and full text reach the model.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Zenvavel.Framework.Core.Errors;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Web.Runtime;

namespace Zenvavel.Framework.Web.Errors;

/// <summary>
/// Writes the error answer for a status code: JSON for API and script callers, otherwise the shared
/// <c>PanelError</c> view, or a plain page when no view can render. Exception details are shown as the
/// site's error policy allows.
/// </summary>
public sealed class ErrorResponseWriter(
    ICompositeViewEngine viewEngine,
    ITempDataDictionaryFactory tempData,
    IHostEnvironment environment,
    ILogger<ErrorResponseWriter> logger)
{
    public const string ViewName = "PanelError";

    /// <summary>The site's error policy; the defaults when no provider is registered or it fails.</summary>
    public async ValueTask<ErrorPagePolicy> ReadPolicyAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Without a registered provider the default policy is used, the same value a failing
        // provider yields below.
        if (context.RequestServices.GetService<IErrorPagePolicyProvider>() is not { } provider)
        {
            return new ErrorPagePolicy();
        }

        // Cancellation is not caught, so an aborted request ends the call instead of falling back
        // to defaults.
        try
        {
            return await provider.GetPolicyAsync(context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The error page must not fail on its own settings.
            logger.LogWarning(exception, "The error page policy could not be read; defaults are used.");
            return new ErrorPagePolicy();
        }
    }

    /// <summary>
    /// Writes status <paramref name="statusCode"/>. <paramref name="exception"/> defaults to the one the
    /// exception handler caught; <paramref name="message"/> replaces the standard message.
    /// </summary>
    public async Task WriteAsync(HttpContext context, int statusCode, Exception? exception, string? message, ErrorPagePolicy? policy)
    {
        ArgumentNullException.ThrowIfNull(context);

        // A caller that already read the policy passes it and skips a second provider call.
        // Without an explicit exception, the one held by the exception handler feature is used.
        policy ??= await ReadPolicyAsync(context).ConfigureAwait(false);
        exception ??= context.Features.Get<IExceptionHandlerFeature>()?.Error;
        var originalPath = MaintenancePageWriter.OriginalPath(context);

        // Only 4xx codes are logged here, and only when the policy asks; a 404 on "/old" logs
        // "HTTP 404 for /old.".
        if (policy.LogClientErrors && statusCode is >= 400 and < 500)
        {
            logger.LogWarning("HTTP {StatusCode} for {Path}.", statusCode, originalPath);
        }

        var model = await BuildModelAsync(context, statusCode, exception, message, policy, originalPath).ConfigureAwait(false);

        // Once headers are sent nothing more can be set, so the call ends without writing
        // anything.
        if (context.Response.HasStarted)
        {
            return;
        }

        // Clearing drops headers and body already buffered for the response before the error
        // answer replaces them; no-store keeps the answer out of caches.
        context.Response.Clear();
        context.Response.StatusCode = statusCode;
        context.Response.Headers.CacheControl = "no-store";

        // The JSON answer carries title, message and, for 5xx only, the trace reference; exception
        // details are left out even when the model holds them.
        if (MaintenancePageWriter.WantsJson(context))
        {
            await context.Response.WriteAsJsonAsync(new
            {
                success = false,
                status = statusCode,
                title = model.Title,
                message = model.Message,
                reference = model.Reference,
            }, context.RequestAborted).ConfigureAwait(false);
            return;
        }

        // When the view is missing or fails before output starts, a self-contained right-to-left
        // page is written with every value HTML-encoded.
        if (!await TryRenderViewAsync(context, model).ConfigureAwait(false))
        {
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.WriteAsync(
                $"<!DOCTYPE html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\"><title>{Encode(model.Title)}</title></head>" +
                $"<body><h1>{model.StatusCode}</h1><h2>{Encode(model.Title)}</h2><p>{Encode(model.Message)}</p>" +
                $"<p><a href=\"{Encode(model.HomeUrl)}\">{Encode(model.HomeLabel ?? "صفحهٔ اصلی")}</a></p></body></html>",
                context.RequestAborted).ConfigureAwait(false);
        }
    }

    private async Task<ErrorPageModel> BuildModelAsync(
        HttpContext context, int statusCode, Exception? exception, string? message, ErrorPagePolicy policy, string? path)
    {
        var notFound = statusCode == StatusCodes.Status404NotFound;
        // Arms are tried in order, so 503 gets its own text before the general >= 500 arm; 502
        // gets the server-error text and 418 falls to the last arm.
        var (title, standardMessage) = statusCode switch
        {
            400 => ("درخواست نامعتبر", "درخواست ارسال‌شده قابل پردازش نیست."),
            401 => ("ورود لازم است", "برای دیدن این صفحه باید وارد شوید."),
            403 => ("دسترسی ندارید", "اجازهٔ دیدن این صفحه را ندارید."),
            404 => ("صفحه یافت نشد", "صفحه‌ای که دنبالش هستید وجود ندارد یا جابه‌جا شده است."),
            429 => ("درخواست‌های زیاد", "تعداد درخواست‌ها بیش از حد مجاز است؛ کمی بعد دوباره تلاش کنید."),
            503 => ("سرویس در دسترس نیست", "سایت موقتاً در دسترس نیست؛ کمی بعد دوباره تلاش کنید."),
            >= 500 => ("خطای سرور", "خطایی پیش آمد. لطفاً کمی بعد دوباره تلاش کنید."),
            _ => ("خطا", "درخواست انجام نشد."),
        };

        // The && short-circuits, so no permission check runs when there is no exception to show.
        var showDetails = exception is not null && await MayShowDetailsAsync(context, policy).ConfigureAwait(false);
        // A non-blank policy title or message replaces the standard text only for 404, and an
        // explicit message beats both. HomeUrl appends "/" to PathBase: "/site" gives "/site/",
        // none gives "/".
        return new ErrorPageModel
        {
            StatusCode = statusCode,
            Title = notFound && !string.IsNullOrWhiteSpace(policy.NotFoundTitle) ? policy.NotFoundTitle : title,
            Message = message ?? (notFound && !string.IsNullOrWhiteSpace(policy.NotFoundMessage) ? policy.NotFoundMessage : standardMessage),
            RequestPath = path,
            Reference = statusCode >= 500 ? Activity.Current?.TraceId.ToString() ?? context.TraceIdentifier : null,
            SupportMessage = policy.SupportMessage,
            SupportUrl = policy.SupportUrl,
            HomeUrl = (context.Request.PathBase.HasValue ? context.Request.PathBase.Value : string.Empty) + "/",
            HomeLabel = "صفحهٔ اصلی",
            ShowDetails = showDetails,
            ExceptionType = showDetails ? exception!.GetType().FullName : null,
            ExceptionMessage = showDetails ? exception!.Message : null,
            ExceptionDetail = showDetails ? exception!.ToString() : null,
        };
    }

    private async Task<bool> MayShowDetailsAsync(HttpContext context, ErrorPagePolicy policy)
    {
        // Any visibility other than Always and AdminsOnly falls to default and hides details.
        switch (policy.DetailVisibility)
        {
            case ErrorDetailVisibility.Always:
                return true;
            case ErrorDetailVisibility.AdminsOnly:
                // In Development, AdminsOnly shows details to everyone, signed in or not.
                if (environment.IsDevelopment())
                {
                    return true;
                }

                // Anonymous users, or hosts without an IPermissionChecker, are refused without a
                // permission check.
                if (context.User.Identity?.IsAuthenticated != true
                    || context.RequestServices.GetService<IPermissionChecker>() is not { } permissions)
                {
                    return false;
                }

                // A failing permission check hides details rather than failing the error page.
                try
                {
                    return await permissions.IsGrantedAsync("admin.dashboard.access", context.RequestAborted).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    return false;
                }
            default:
                return false;
        }
    }

    private async Task<bool> TryRenderViewAsync(HttpContext context, ErrorPageModel model)
    {
        try
        {
            // Outside routing there may be no route data, so an empty RouteData and a bare
            // ActionDescriptor give the view engine a minimal action context.
            var routeData = context.GetRouteData() ?? new Microsoft.AspNetCore.Routing.RouteData();
            var actionContext = new ActionContext(context, routeData, new ActionDescriptor());
            var found = viewEngine.FindView(actionContext, ViewName, isMainPage: true);
            if (!found.Success)
            {
                return false;
            }

            // The content type is set only once a view is found, leaving a missing view to the
            // fallback page.
            context.Response.ContentType = "text/html; charset=utf-8";
            var viewData = new ViewDataDictionary<ErrorPageModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model };
            // leaveOpen keeps the response stream usable after the writer is disposed; the
            // explicit flush sends the rendered text.
            await using var writer = new StreamWriter(context.Response.Body, leaveOpen: true);
            var viewContext = new ViewContext(actionContext, found.View, viewData, tempData.GetTempData(context), writer, new HtmlHelperOptions());
            await found.View.RenderAsync(viewContext).ConfigureAwait(false);
            await writer.FlushAsync(context.RequestAborted).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException && !context.Response.HasStarted)
        {
            // Only failures before the response started land here; after output began, the
            // exception propagates, since the plain page could no longer be written.
            logger.LogError(exception, "The error view could not be rendered; the plain error page is served.");
            return false;
        }
    }

    private static string Encode(string? value) => System.Net.WebUtility.HtmlEncode(value ?? string.Empty);
}
