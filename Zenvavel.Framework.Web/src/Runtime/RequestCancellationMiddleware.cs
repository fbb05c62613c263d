using Microsoft.AspNetCore.Http;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// Turns a visitor's navigation away into nothing: the cancellation escaping the handler is
/// handled here, so no diagnostic page is rendered.
/// </summary>
internal sealed class RequestCancellationMiddleware
{
    private readonly RequestDelegate next;

    public RequestCancellationMiddleware(RequestDelegate next)
    {
        this.next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        try
        {
            await next(context).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The visitor is gone; there is no one left to render a page for.
        }
    }
}
