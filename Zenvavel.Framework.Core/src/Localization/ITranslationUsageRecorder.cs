namespace Zenvavel.Framework.Core.Localization;

/// <summary>Collects the keys looked up at run time, so undeclared ones can be catalogued.</summary>
public interface ITranslationUsageRecorder
{
    void Record(string key, string? defaultText);

    /// <summary>The keys recorded since the last drain, removing them.</summary>
    IReadOnlyList<TranslationStringDefinition> Drain();
}
