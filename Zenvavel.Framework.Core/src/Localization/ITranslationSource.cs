namespace Zenvavel.Framework.Core.Localization;

/// <summary>A store of translations; sources with a higher <see cref="Order"/> override lower ones.</summary>
public interface ITranslationSource
{
    int Order { get; }

    /// <summary>Every translation of <paramref name="culture"/>, keyed by translation key.</summary>
    Task<IReadOnlyDictionary<string, string>> LoadAsync(string culture, CancellationToken cancellationToken = default);
}
