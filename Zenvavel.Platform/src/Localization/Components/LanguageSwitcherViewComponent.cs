using Zenvavel.Framework.Core.Localization;
using Microsoft.AspNetCore.Mvc;

namespace Zenvavel.Platform.Features.Localization.Components;

/// <summary>Renders the public-language switcher.</summary>
public sealed class LanguageSwitcherViewComponent : ViewComponent
{
    private readonly ILanguageSwitcher _switcher;

    /// <summary>Initializes a new instance of the <see cref="LanguageSwitcherViewComponent"/> class.</summary>
    /// <param name="switcher">The language switcher.</param>
    public LanguageSwitcherViewComponent(ILanguageSwitcher switcher)
    {
        _switcher = switcher;
    }

    /// <summary>Invokes the component.</summary>
    /// <param name="style">Presentation style.</param>
    /// <param name="display">Label display mode.</param>
    /// <param name="showUntranslated">Whether untranslated languages are included.</param>
    /// <param name="cssClass">CSS class.</param>
    public IViewComponentResult Invoke(
        string? style = null,
        string? display = null,
        bool showUntranslated = true,
        string? cssClass = null)
    {
        var options = _switcher.GetOptions();
        // The current language is always kept, even when untranslated, so the switcher can still
        // show the active choice.
        if (!showUntranslated)
            options = options.Where(option => option.IsTranslated || option.IsCurrent).ToArray();

        return View(new LanguageSwitcherModel(
            options,
            options.FirstOrDefault(option => option.IsCurrent),
            Normalize(style, "dropdown", "inline"),
            Normalize(display, "native", "name", "code"),
            showUntranslated,
            cssClass));
    }

    /// <summary>
    /// Trims and lower-cases the value, then accepts it only if it exactly matches an allowed
    /// value. For example, " Inline " gives "inline" and "grid" gives the fallback.
    /// </summary>
    private static string Normalize(string? value, string fallback, params string[] allowed)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        var normalized = value.Trim().ToLowerInvariant();
        return Array.Exists(allowed, item => string.Equals(item, normalized, StringComparison.Ordinal))
            ? normalized
            : fallback;
    }
}
