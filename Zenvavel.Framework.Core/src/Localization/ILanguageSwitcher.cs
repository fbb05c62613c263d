namespace Zenvavel.Framework.Core.Localization;

/// <summary>Builds the language switcher for the current request.</summary>
public interface ILanguageSwitcher
{
    IReadOnlyList<LanguageOption> GetOptions();
}
