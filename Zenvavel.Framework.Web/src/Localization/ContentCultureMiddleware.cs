using System.Globalization;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Recognizes a culture prefix ("/en/page") on the request path and records which culture the request is for; the
/// path itself is left unchanged.
/// </summary>
/// <remarks>
/// The recognized prefixes come from the registered <see cref="ICultureContext"/>'s languages at runtime, so the
/// route table stays untouched.
/// </remarks>
internal sealed class ContentCultureMiddleware
{
    /// <summary>
    /// Paths under these prefixes are never content and never carry a culture prefix.
    /// </summary>
    private static readonly PathString[] SkippedPrefixes =
    {
        new("/_content"),
        new("/_framework"),
        new("/admin"),
        new("/api"),
        new("/installer"),
        new("/media"),
        new("/page-assets"),
        new("/site-assets"),
        "/health",
        "/alive"
    };

    private readonly RequestDelegate _next;

    public ContentCultureMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Skipped paths get neither a culture item nor a CultureInfo change.
        if (IsCultureAware(context.Request.Path) == false)
        {
            await _next(context).ConfigureAwait(false);

            return;
        }

        var cultures = context.RequestServices.GetService<ICultureContext>();

        if (cultures == null)
        {
            // No culture engine registered: nothing to recognize or record.
            await _next(context).ConfigureAwait(false);

            return;
        }

        // An unmatched or unprefixed path falls back to the default language, so every
        // culture-aware request records some code.
        var matched = Match(context.Request.Path, cultures) ?? cultures.DefaultLanguage;

        // Unconditional, not only on a match: an unprefixed request is the default culture.
        context.Items["zenvavel.content-culture"] = matched.Code;

        var culture = GetCulture(matched.Code);

        if (culture != null)
        {
            // Writes AsyncLocal<CultureInfo?>, so the change is scoped to this request's async context and concurrent
            // requests cannot leak into each other.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }

        await _next(context).ConfigureAwait(false);
    }

    private static bool IsCultureAware(PathString path)
    {
        foreach (var prefix in SkippedPrefixes)
        {
            if (path.StartsWithSegments(prefix))
            {
                return false;
            }
        }

        return true;
    }

    private static LanguageInfo? Match(PathString path, ICultureContext cultures)
    {
        var value = path.Value;

        // "/x" is the shortest path a culture prefix can appear in.
        if (string.IsNullOrEmpty(value) || value.Length < 2)
        {
            return null;
        }

        // A path with no leading slash is still read from its first character.
        var start = value[0] == '/' ? 1 : 0;
        var slash = value.IndexOf('/', start);
        // "/en/page" gives "en"; "/en" gives "en" as well, since no second slash exists.
        var segment = slash < 0 ? value.AsSpan(start) : value.AsSpan(start, slash - start);

        if (segment.IsEmpty)
        {
            return null;
        }

        foreach (var language in cultures.Languages)
        {
            // The default language never prefixes its URLs, so its code as a first segment is an ordinary slug.
            if (language.IsDefault == false && segment.Equals(language.Code.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return language;
            }
        }

        return null;
    }

    private static CultureInfo? GetCulture(string code)
    {
        try
        {
            // Cached lookup; throws CultureNotFoundException for unknown codes.
            return CultureInfo.GetCultureInfo(code);
        }
        catch (CultureNotFoundException)
        {
            // Codes this runtime does not model leave the host's culture untouched rather than guessing a substitute.
            return null;
        }
    }
}
