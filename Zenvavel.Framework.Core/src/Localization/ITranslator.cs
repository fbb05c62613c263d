namespace Zenvavel.Framework.Core.Localization;

/// <summary>Looks interface strings up by key in the current UI culture.</summary>
public interface ITranslator
{
    /// <summary>Same as <see cref="Get"/>.</summary>
    string this[string key, string? defaultText = null] { get; }

    /// <summary>The translation, else <paramref name="defaultText"/>, else the key.</summary>
    string Get(string key, string? defaultText = null);

    string GetIn(string culture, string key, string? defaultText = null);

    /// <summary>The translation used as a composite format string.</summary>
    string Format(string key, string defaultText, params object[] arguments);

    bool Has(string key);
}
