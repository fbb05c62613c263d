namespace Zenvavel.Framework.Core.Localization;

/// <summary>The site's content languages and the one the current request is served in.</summary>
public interface ICultureContext
{
    /// <summary>The culture code of the current request.</summary>
    string CurrentCulture { get; }

    Guid CurrentLanguageId { get; }

    bool IsRtl { get; }

    LanguageInfo DefaultLanguage { get; }

    /// <summary>Every enabled language; never empty.</summary>
    IReadOnlyList<LanguageInfo> Languages { get; }

    /// <summary>The path of <paramref name="slug"/> in <paramref name="culture"/>, prefixed for any culture but the default.</summary>
    string BuildContentPath(string culture, string slug);
}
