namespace Zenvavel.Framework.Core.Localization;

/// <summary>Declares a module's translatable strings.</summary>
public interface ITranslationStringProvider
{
    IEnumerable<TranslationStringDefinition> GetStrings();
}
