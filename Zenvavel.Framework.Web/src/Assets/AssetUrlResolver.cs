using System.Collections.Concurrent;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Assets;

internal sealed class AssetUrlResolver(
    IHttpContextAccessor httpContextAccessor,
    IFileVersionProvider fileVersionProvider,
    IServiceProvider services) : IAssetUrlResolver
{
    /// <summary>
    /// Once this many paths are cached, new paths are still resolved but no longer stored, which
    /// keeps memory bounded on a long-running host.
    /// </summary>
    private const int MaxCachedPaths = 4096;

    /// <summary>
    /// The cache is static, so every resolver instance shares it for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> RootRelativeCache = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string Url(string logicalPath) => this.Resolve(logicalPath, fingerprint: true);

    /// <inheritdoc />
    public string RawUrl(string logicalPath) => this.Resolve(logicalPath, fingerprint: false);

    /// <inheritdoc />
    public string ModuleBase(string moduleName)
    {
        var httpContext = httpContextAccessor.HttpContext;
        var relative = ModuleAssets.BasePath(moduleName);

        // Outside a request the base is returned without a PathBase.
        return httpContext is not null
            ? httpContext.Request.PathBase.Add(new PathString(relative)).Value!
            : relative;
    }

    private string Resolve(string logicalPath, bool fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logicalPath);

        var rootRelativePath = this.ToRootRelative(logicalPath);
        var httpContext = httpContextAccessor.HttpContext;

        if (httpContext is null)
        {
            // Outside a request there is no PathBase to prepend and no
            // fingerprint is added.
            return rootRelativePath;
        }

        // A fingerprinted address already carries PathBase, since both fingerprint routes add it
        // themselves.
        return fingerprint ? this.Fingerprint(httpContext, rootRelativePath) : httpContext.Request.PathBase.Add(new PathString(rootRelativePath)).Value!;
    }

    private string ToRootRelative(string logicalPath)
    {
        // Theme paths depend on the active theme of each request, which is why they are resolved
        // on every call and never cached.
        if (ModuleAssets.IsThemeScheme(logicalPath))
        {
            return ModuleAssets.Path(this.ActiveThemeModule(), ModuleAssets.RelativeOf(logicalPath));
        }

        // The cache is of immutable pure strings, so no invalidation is needed
        // and the bound only guards against attacker-chosen keys. The theme
        // branch above must stay outside it.
        if (RootRelativeCache.TryGetValue(logicalPath, out var cached))
        {
            return cached;
        }

        if (!ModuleAssets.TryResolve(logicalPath, out var resolved))
        {
            throw new InvalidOperationException(
                $"'{logicalPath}' is not a valid asset path. Expected \"module:relative/path\" " +
                "(for example \"platform:js/zenvavel-admin.js\"), \"theme:relative/path\", " +
                "or an application-root path such as \"~/css/site.css\".");
        }

        // Two threads can both pass the count check, so the bound may be exceeded by a few
        // entries. TryAdd keeps the first value written.
        if (RootRelativeCache.Count < MaxCachedPaths)
        {
            RootRelativeCache.TryAdd(logicalPath, resolved);
        }

        return resolved;
    }

    /// <summary>
    /// Resolves the active theme's asset module by walking the parent chain.
    /// </summary>
    /// <remarks>
    /// A child theme may leave <see cref="ThemeDescriptor.AssetModule"/> unset —
    /// meaning inherit — and still rely on the ancestor that does set it, so
    /// this must not stop at the first descriptor whose own property is unset.
    /// </remarks>
    private string ActiveThemeModule()
    {
        var context = services.GetService(typeof(IThemeContext)) as IThemeContext;
        var theme = context?.ActiveTheme;
        var registry = services.GetService(typeof(IThemeRegistry)) as IThemeRegistry;

        // Bounded so a theme cycle cannot spin.
        for (var depth = 0; theme is not null && depth < 8; depth++)
        {
            if (!string.IsNullOrEmpty(theme.AssetModule))
            {
                return theme.AssetModule!;
            }

            theme = string.IsNullOrEmpty(theme.Parent)
                ? null
                : registry?.Find(theme.Parent!);
        }

        throw new InvalidOperationException(
            $"Theme '{context?.ActiveThemeName ?? "(none)"}' does not publish static web assets, so a \"theme:\" asset path " +
            "cannot be resolved. Set ThemeDescriptor.AssetModule on an RCL theme (or \"assetModule\" in a folder " +
            "theme's theme.json), or reference the owning module explicitly, for example \"platform:css/…\".");
    }

    private string Fingerprint(HttpContext httpContext, string rootRelativePath)
    {
        var endpoint = httpContext.GetEndpoint();
        var collection = endpoint?.Metadata.GetMetadata<ResourceAssetCollection>();
        // Resource collection keys have no leading slash, so a path like "/css/site.css" is looked
        // up as "css/site.css".
        var key = rootRelativePath.TrimStart('/');

        if (collection is not null)
        {
            var fingerprinted = collection[key];

            // The collection hands back the key itself when it holds no
            // fingerprinted entry for it.
            if (!string.Equals(fingerprinted, key, StringComparison.Ordinal))
            {
                // The leading slash is normalised to exactly one before PathBase is prepended.
                return httpContext.Request.PathBase.Add("/" + fingerprinted.TrimStart('/')).Value!;
            }
        }

        // Without a resource collection, or without an entry for this path,
        // the fingerprint comes from the underlying file provider.
        return httpContext.Request.PathBase.Value + fileVersionProvider.AddFileVersionToPath(httpContext.Request.PathBase, rootRelativePath);
    }
}
