using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// The per-request <see cref="IContentLanguageContext"/>: holds, per language code, the URL of the page being served
/// in that language, set once.
/// </summary>
/// <remarks>
/// The first call to <see cref="SetAlternates"/> wins; later calls leave the holder untouched.
/// </remarks>
internal sealed class ContentLanguageContext : IContentLanguageContext
{
    /// <summary>
    /// Shared read-only empty map, so callers get a non-null dictionary before anything is set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyAlternates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, string>? _alternates;

    /// <inheritdoc />
    public bool HasAlternates => _alternates is { Count: > 0 };

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> Alternates => _alternates ?? EmptyAlternates;

    /// <inheritdoc />
    public void SetAlternates(IEnumerable<KeyValuePair<string, string>> alternates)
    {
        ArgumentNullException.ThrowIfNull(alternates);

        // First resolution wins for the whole request: a null dictionary means nothing has been set yet.
        if (_alternates != null)
        {
            return;
        }

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Duplicate codes after trimming are not rejected: the last one in the input wins.
        foreach (var (code, url) in alternates)
        {
            // Blank codes or URLs are skipped; codes are trimmed.
            if (string.IsNullOrWhiteSpace(code) == false && string.IsNullOrWhiteSpace(url) == false)
            {
                map[code.Trim()] = url;
            }
        }

        // Assigned even when empty, so an empty first call still blocks later calls while
        // HasAlternates stays false.
        _alternates = map;
    }
}
