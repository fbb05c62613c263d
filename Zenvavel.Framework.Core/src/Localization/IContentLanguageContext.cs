namespace Zenvavel.Framework.Core.Localization;

/// <summary>Per request: the paths of the page being served in its other languages.</summary>
public interface IContentLanguageContext
{
    bool HasAlternates { get; }

    /// <summary>Unprefixed paths keyed by language code.</summary>
    IReadOnlyDictionary<string, string> Alternates { get; }

    void SetAlternates(IEnumerable<KeyValuePair<string, string>> alternates);
}
