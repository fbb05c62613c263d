using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Web.Licensing;

/// <summary>
/// Serves the HTTP domain proof used during license purchase: the buyer puts
/// <c>/.well-known/zenvavel-license/{challenge}</c> on their domain and this middleware
/// answers with the challenge proof, single-use and only to the challenge's own host.
/// </summary>
public sealed class DomainProofMiddleware
{
    /// <summary>
    /// The prefix is matched ordinally and case-sensitively, and the rest of the path is the
    /// challenge token.
    /// </summary>
    private const string WellKnownPrefix = "/.well-known/zenvavel-license/";

    private readonly RequestDelegate _next;
    private readonly IDomainProofChallengeStore _challenges;

    public DomainProofMiddleware(RequestDelegate next, IDomainProofChallengeStore challenges)
    {
        _next = next;
        _challenges = challenges;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var path = context.Request.Path.Value;
        if (path is null || !path.StartsWith(WellKnownPrefix, StringComparison.Ordinal))
        {
            await _next(context);

            return;
        }

        // This is everything after the prefix, so "/.well-known/zenvavel-license/abc" gives "abc".
        var token = path[WellKnownPrefix.Length..];
        // Host.Value carries the port when the request sends one, so the store sees the host:port
        // form.
        var host = context.Request.Host.Value ?? string.Empty;
        // The method and slash checks come first because the || short-circuits, so a non-GET or
        // nested-path request is refused without consuming the single-use challenge.
        if (!HttpMethods.IsGet(context.Request.Method)
            || token.Contains('/', StringComparison.Ordinal)
            || !_challenges.TryConsume(token, host))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;

            return;
        }

        var body = Encoding.ASCII.GetBytes("zenvavel-domain-proof:" + token);
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "text/plain; charset=us-ascii";
        context.Response.ContentLength = body.Length;
        // The proof is single-use, so no-store keeps a cache from answering a repeat request that
        // the store would refuse.
        context.Response.Headers.CacheControl = "no-store, no-cache, must-revalidate";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        await context.Response.Body.WriteAsync(body, context.RequestAborted);
    }
}

public static class DomainProofMiddlewareExtensions
{
    /// <summary>
    /// Maps <c>/.well-known/zenvavel-license/{challenge}</c> for the domain proof during
    /// license purchase. Add it in every deployment that serves license purchase UIs;
    /// the single-use challenge memory (<c>IDomainProofChallengeStore</c>) must be shared
    /// across those instances.
    /// </summary>
    public static IApplicationBuilder UseZenvavelDomainProof(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);

        // Register this before anything that would answer or reject /.well-known paths; requests
        // outside the prefix pass through unchanged.
        return app.UseMiddleware<DomainProofMiddleware>();
    }
}
