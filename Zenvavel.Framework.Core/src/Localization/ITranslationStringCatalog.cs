namespace Zenvavel.Framework.Core.Localization;

/// <summary>Every declared translatable string.</summary>
public interface ITranslationStringCatalog
{
    IReadOnlyList<TranslationStringDefinition> All { get; }

    /// <summary>
    /// Finds a string definition by key. Returns null when none is declared.
    /// </summary>
    TranslationStringDefinition? Find(string key);
}
