/*
 * Resolves the language for the current request and builds content paths that include a culture
 * prefix. The list of enabled languages is loaded once per instance through a hybrid cache, and
 * all current-language properties read from that list. The request's culture code is read from
 * HttpContext.Items and matched against the list. The default language is used when there is no
 * HttpContext or when the code is missing, empty or unknown.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Zenvavel.Framework.Core.Localization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;

namespace Zenvavel.Platform.Features.Localization.Services;

internal sealed class CultureContext : ICultureContext
{
    /// <summary>
    /// Shared cache entry for the language list; the tag lets the entry be removed by tag.
    /// </summary>
    internal const string CacheKey = "zenvavel:languages";
    internal const string CacheTag = "zenvavel-languages";

    private readonly PlatformDbContext dbContext;
    private readonly HybridCache cache;
    private readonly IHttpContextAccessor httpContextAccessor;
    /// <summary>
    /// Per-instance copy of the list; once it is set, this instance no longer sees later cache
    /// changes.
    /// </summary>
    private IReadOnlyList<LanguageInfo>? _languages;

    public CultureContext(PlatformDbContext dbContext, HybridCache cache, IHttpContextAccessor httpContextAccessor)
    {
        this.dbContext = dbContext;
        this.cache = cache;
        this.httpContextAccessor = httpContextAccessor;
    }

    public string CurrentCulture => Current.Code;
    public Guid CurrentLanguageId => Current.Id;
    public bool IsRtl => Current.IsRtl;
    public LanguageInfo DefaultLanguage => Default;
    public IReadOnlyList<LanguageInfo> Languages => EnsureLoaded();

    /// <summary>
    /// For example, with default fa-IR: ("fa-IR", "/about/") gives "/about", ("en-US", "about")
    /// gives "/en-US/about", and ("en-US", "") gives "/en-US".
    /// </summary>
    public string BuildContentPath(string culture, string slug)
    {
        var cleanSlug = (slug ?? string.Empty).Trim('/');
        if (string.Equals(culture, DefaultLanguage.Code, StringComparison.OrdinalIgnoreCase))
        {
            return "/" + cleanSlug;
        }

        return cleanSlug.Length == 0 ? "/" + culture : "/" + culture + "/" + cleanSlug;
    }

    /// <summary>
    /// Picks the first language flagged as default, otherwise the first in display order; the list
    /// is never empty because the loader falls back to one entry.
    /// </summary>
    private LanguageInfo Default => Languages.FirstOrDefault(language => language.IsDefault) ?? Languages[0];

    private LanguageInfo Current
    {
        get
        {
            // The whole condition fails, and Default is returned, when HttpContext is null, the
            // item is absent, or the item is not a non-empty string.
            if (httpContextAccessor.HttpContext?.Items.TryGetValue("zenvavel.content-culture", out var value) == true
                && value is string code
                && !string.IsNullOrEmpty(code))
            {
                var language = Languages.FirstOrDefault(language => string.Equals(language.Code, code, StringComparison.OrdinalIgnoreCase));
                if (language is not null)
                {
                    return language;
                }
            }

            return Default;
        }
    }

    /// <summary>
    /// Runs the query only on a cache miss and blocks until the result arrives. A static lambda
    /// receives the DbContext as state, so the delegate captures nothing.
    /// </summary>
    private IReadOnlyList<LanguageInfo> EnsureLoaded()
        => _languages ??= cache.GetOrCreateAsync<PlatformDbContext, IReadOnlyList<LanguageInfo>>(
                CacheKey,
                dbContext,
                static async (db, ct) =>
                {
                    var languages = await db.Set<Language>()
                        .AsNoTracking()
                        .Where(language => language.IsEnabled)
                        .OrderBy(language => language.DisplayOrder)
                        .Select(language => new LanguageInfo(
                            language.Id,
                            language.Code,
                            language.Name,
                            language.NativeName,
                            language.IsRtl,
                            language.IsDefault))
                        .ToListAsync(ct)
                        .ConfigureAwait(false);

                    // When the table has no enabled rows, the loader returns one default RTL entry
                    // with Guid.Empty, so Default's Languages[0] always has an element.
                    return languages.Count > 0
                        ? languages
                        : new[] { new LanguageInfo(Guid.Empty, "fa-IR", "Persian", "فارسی", true, true) };
                },
                tags: new[] { CacheTag })
            .AsTask()
            .GetAwaiter()
            .GetResult();
}
