/*
 * Maps a module's wwwroot folder into the request pipeline as static files, and checks module
 * names taken from asset routes. TryMount does nothing and returns false when the folder is
 * missing. Otherwise it adds static-file middleware at the point in the pipeline where it is
 * called, under the path ModuleAssets.BasePath gives for the module. TryModuleName uses the same
 * ModuleAssets calls as validators.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>Mounts a module's static files under its isolated asset namespace.</summary>
internal static class ModuleStaticAssets
{
    /// <summary>The static-file folder recognized inside a module folder.</summary>
    public const string WebRootFolder = "wwwroot";

    /// <summary>
    /// Mounts module-scoped static files when the module contains
    /// <c>wwwroot</c>. Each package owns a separate physical mapping.
    /// </summary>
    public static bool TryMount(
        WebApplication app,
        string module,
        string moduleDirectory,
        Microsoft.Extensions.Logging.ILogger logger,
        string describe)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(logger);

        var webRoot = Path.Combine(moduleDirectory, WebRootFolder);
        if (!Directory.Exists(webRoot))
        {
            return false;
        }

        var requestPath = ModuleAssets.BasePath(module);
        // Read once at mount time. The cache header chosen below does not re-check the environment
        // on each request.
        var development = app.Environment.IsDevelopment();

        // Files whose extension has no known content type are not served. Outside development,
        // responses may be cached for 3600 seconds and then must be revalidated.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(webRoot),
            RequestPath = requestPath,
            ServeUnknownFileTypes = false,
            OnPrepareResponse = context =>
                context.Context.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.CacheControl] =
                    development ? "no-cache" : "public, max-age=3600, must-revalidate"
        });

        logger.LogInformation(
            "{Module} static files served from {RequestPath}.",
            describe,
            requestPath);
        return true;
    }

    /// <summary>Safely normalizes untrusted plugin static-asset route input.</summary>
    public static string? TryModuleName(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        // Only ArgumentException becomes null. Any other exception from ModuleAssets reaches the
        // caller.
        try
        {
            var name = ModuleAssets.NameOf(candidate.Trim());
            // Called only to validate the name. The path is discarded, but an ArgumentException
            // from it rejects the name.
            ModuleAssets.BasePath(name);
            return name;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
