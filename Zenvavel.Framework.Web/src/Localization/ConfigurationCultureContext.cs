using System.Globalization;

using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// The neutral fallback for <see cref="ICultureContext"/>: the configured default culture alone, matching what a
/// single-language site has always meant.
/// </summary>
/// <remarks>
/// The configured default culture ("fa-IR" when none is set) is the only language. With a single language there is
/// no prefix to apply, so <see cref="BuildContentPath"/> returns the bare, rooted slug for every culture.
/// </remarks>
internal sealed class ConfigurationCultureContext : ICultureContext
{
    private readonly LanguageInfo _language;

    public ConfigurationCultureContext(IOptions<ZenvavelOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Blank or whitespace configuration falls back to "fa-IR".
        var culture = string.IsNullOrWhiteSpace(options.Value.DefaultCulture) ? "fa-IR" : options.Value.DefaultCulture;

        CultureInfo? cultureInfo = null;

        try
        {
            // Throws for codes the runtime cannot model; cultureInfo then stays null and the code
            // itself fills the names, with left-to-right assumed.
            cultureInfo = CultureInfo.GetCultureInfo(culture);
        }
        catch (CultureNotFoundException)
        {
            // Kept under the configured code, which then also serves as its display names.
        }

        // Id is Guid.Empty: this language is not a stored language row, so its Id must never be used as a key.
        _language = new LanguageInfo(
            id: Guid.Empty,
            code: culture,
            name: cultureInfo?.EnglishName ?? culture,
            nativeName: cultureInfo?.NativeName ?? culture,
            isRtl: cultureInfo?.TextInfo.IsRightToLeft ?? false,
            isDefault: true);
    }

    public string CurrentCulture => _language.Code;

    public Guid CurrentLanguageId => _language.Id;

    public bool IsRtl => _language.IsRtl;

    public LanguageInfo DefaultLanguage => _language;

    /// <summary>
    /// Single-element for this context (one language); non-empty as <see cref="ICultureContext.Languages"/> requires.
    /// </summary>
    public IReadOnlyList<LanguageInfo> Languages => [_language];

    /// <summary>
    /// Roots a home-relative page <paramref name="slug"/>; with a single language the culture adds no prefix.
    /// </summary>
    public string BuildContentPath(string culture, string slug)
    {
        // The culture argument is ignored; null or "/about/" both become rooted, e.g. "/about".
        return "/" + (slug ?? string.Empty).Trim('/');
    }
}
