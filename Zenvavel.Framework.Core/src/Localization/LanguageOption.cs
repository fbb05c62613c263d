namespace Zenvavel.Framework.Core.Localization;

/// <summary>One entry of the language switcher.</summary>
/// <param name="IsCurrent">The request is served in this language.</param>
/// <param name="IsTranslated">The current page exists in this language; otherwise <paramref name="Url"/> leads to its home.</param>
public sealed record LanguageOption(
    string Code,
    string Name,
    string NativeName,
    bool IsRtl,
    bool IsCurrent,
    bool IsTranslated,
    string Url);
