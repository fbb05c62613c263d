using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Platform.Features.Localization.Components;

/// <summary>
/// What the language switcher view renders: the options, the current one, the style ("dropdown"
/// or "inline") and label mode ("native", "name" or "code").
/// </summary>
public sealed record LanguageSwitcherModel(
    IReadOnlyList<LanguageOption> Options,
    LanguageOption? Current,
    string Style,
    string Display,
    bool ShowUntranslated,
    string? CssClass);
