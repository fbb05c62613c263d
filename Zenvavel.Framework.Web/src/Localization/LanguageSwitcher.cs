using Microsoft.AspNetCore.Http;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// The site's <see cref="ILanguageSwitcher"/>: one option per content culture, each pointing at the current page in
/// that culture, or at that culture's home when the page names no alternate for it. URLs are derived through
/// <see cref="ICultureContext.BuildContentPath"/> and placed under the request's path base.
/// </summary>
/// <remarks>
/// Returns no options unless at least two cultures are served.
/// </remarks>
internal sealed class LanguageSwitcher : ILanguageSwitcher
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IServiceProvider _services;

    public LanguageSwitcher(IHttpContextAccessor httpContextAccessor, IServiceProvider services)
    {
        _httpContextAccessor = httpContextAccessor;
        _services = services;
    }

    /// <inheritdoc />
    public IReadOnlyList<LanguageOption> GetOptions()
    {
        // No culture engine registered: no options.
        if (_services.GetService(typeof(ICultureContext)) is not ICultureContext cultures)
        {
            return Array.Empty<LanguageOption>();
        }

        var languages = cultures.Languages;

        // Zero or one culture: nothing to switch to.
        if (languages.Count < 2)
        {
            return Array.Empty<LanguageOption>();
        }

        var httpContext = _httpContextAccessor.HttpContext;
        var contentLanguageContext = _services.GetService(typeof(IContentLanguageContext)) as IContentLanguageContext;
        var anchored = contentLanguageContext is { HasAlternates: true };
        var current = cultures.CurrentCulture;
        // Without a request the path base and query are empty, so every option points at a
        // culture's home.
        var pathBase = httpContext?.Request.PathBase ?? PathString.Empty;
        var query = httpContext?.Request.QueryString ?? QueryString.Empty;
        var currentPath = UnprefixedPath(httpContext, cultures);
        var options = new List<LanguageOption>(languages.Count);

        foreach (var language in languages)
        {
            string unprefixed;
            bool selected;

            // With alternates, a language the page has none for falls back to that language's home, and its URL
            // does not carry the current query.
            if (anchored && contentLanguageContext!.Alternates.TryGetValue(language.Code, out var mapped))
            {
                unprefixed = mapped;
                selected = true;
            }
            else if (anchored)
            {
                unprefixed = cultures.BuildContentPath(language.Code, string.Empty);
                selected = false;
            }
            else
            {
                unprefixed = cultures.BuildContentPath(language.Code, currentPath);
                selected = true;
            }

            var path = pathBase.Add(new PathString(EnsureRooted(unprefixed)));
            // Only selected options keep the current query string.
            var url = selected ? path.Add(query) : path.Value ?? "/";

            // IsCurrent compares codes case-insensitively against the context's current culture.
            options.Add(new LanguageOption(language.Code, language.Name, language.NativeName, language.IsRtl, string.Equals(language.Code, current, StringComparison.OrdinalIgnoreCase), selected, url));
        }

        return options;
    }

    /// <summary>
    /// The request path, trimmed of slashes, with a leading segment that names any of this site's cultures removed,
    /// so each option's URL is built from the page itself rather than nested under a prefix already present. With
    /// no request the result is empty (every option points at its culture's home).
    /// </summary>
    private static string UnprefixedPath(HttpContext? httpContext, ICultureContext cultures)
    {
        var path = httpContext?.Request.Path.Value ?? "/";
        var trimmed = path.Trim('/');

        if (trimmed.Length == 0)
        {
            return string.Empty;
        }

        var slash = trimmed.IndexOf('/', StringComparison.Ordinal);
        var segment = slash < 0 ? trimmed : trimmed[..slash];

        foreach (var language in cultures.Languages)
        {
            // Unlike StripCulturePrefix, this also strips the default language's code, so
            // "/fa/about" becomes "about" even when fa is the default.
            if (string.Equals(language.Code, segment, StringComparison.OrdinalIgnoreCase))
            {
                return slash < 0 ? string.Empty : trimmed[(slash + 1)..];
            }
        }

        return trimmed;
    }

    /// <summary>
    /// Forces a root-relative form so the option URL joins against the request's path base.
    /// </summary>
    private static string EnsureRooted(string path) =>
        path.StartsWith('/') == false ? '/' + path : path;
}
