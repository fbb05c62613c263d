using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

/// <summary>
/// Credits the immutable Cache-Control policy only to responses actually
/// addressed by a package's <see cref="ClientAssetDescriptor.Version"/>.
/// </summary>
internal sealed class ClientAssetCacheHeadersMiddleware(
    RequestDelegate next,
    IHostEnvironment environment,
    IClientAssetRegistry registry)
{
    /// <summary>
    /// One year, marked immutable, so browsers never revalidate. This holds only because a new
    /// version always has a new path.
    /// </summary>
    private const string ImmutableCacheControl = "public, max-age=31536000, immutable";

    /// <summary>
    /// Roots are computed once from the registry when the middleware is built, so packages
    /// registered later are not covered.
    /// </summary>
    private readonly PathString[] _versionRoots = BuildVersionRoots(registry);

    public Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Outside development, GET and HEAD requests below a version root are
        // credited with the immutable policy.
        if (!environment.IsDevelopment()
            && (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
            && this.IsVersionAddressed(context.Request.Path))
        {
            // The callback is static and takes the response as state, which avoids a closure
            // allocation on every request.
            context.Response.OnStarting(static state =>
            {
                // Only 200 and 304 responses receive the policy, decided once
                // the final status is known.
                var response = (HttpResponse)state;
                if (response.StatusCode is StatusCodes.Status200OK or StatusCodes.Status304NotModified)
                {
                    response.Headers[HeaderNames.CacheControl] = ImmutableCacheControl;
                }

                return Task.CompletedTask;
            }, context.Response);
        }

        return next(context);
    }

    // True when the path lies below one of the version roots.
    private bool IsVersionAddressed(PathString requestPath)
    {
        foreach (var root in _versionRoots)
        {
            // remainder.HasValue requires something below the root, so a request for the root path
            // itself does not get the header.
            if (requestPath.StartsWithSegments(root, out var remainder) && remainder.HasValue)
            {
                return true;
            }
        }

        return false;
    }

    // '/'-prefixed roots, one per version directory found in a package's file
    // paths, without duplicates. Built once at startup.
    private static PathString[] BuildVersionRoots(IClientAssetRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        return registry.All
            .SelectMany(descriptor => descriptor.Files.Select(file => FindVersionRoot(descriptor.Version, file.Path)))
            .Where(root => root.HasValue)
            .Select(root => root!.Value)
            .DistinctBy(root => root.Value, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static PathString? FindVersionRoot(string version, string filePath)
    {
        var segments = filePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only the first segment that equals the version is used. For "lib/1.2.0/dist/a.js" with
        // version "1.2.0", the root is "/lib/1.2.0".
        var index = Array.FindIndex(segments, segment => string.Equals(segment, version, StringComparison.Ordinal));

        // A version directory with something under it; a file path
        // literally named after the version is not an address root.
        return index >= 0 && index < segments.Length - 1
            ? new PathString("/" + string.Join('/', segments.Take(index + 1)))
            : (PathString?)null;
    }
}
