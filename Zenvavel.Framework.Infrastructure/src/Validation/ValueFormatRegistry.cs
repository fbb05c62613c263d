/*
 * Builds one case-insensitive lookup of value formats from every provider at construction, then
 * resolves a trimmed code to a format for normalizing or validating. A blank or unknown code
 * normalizes to the unchanged value and validates as null.
 */
using Zenvavel.Framework.Core.Validation;

namespace Zenvavel.Framework.Infrastructure.Validation;

/// <summary>Every value format the registered providers contribute, by code (case-insensitive; a later format replaces an earlier one).</summary>
public sealed class ValueFormatRegistry : IValueFormatRegistry
{
    private readonly Dictionary<string, IValueFormat> _byCode = new(StringComparer.OrdinalIgnoreCase);

    public ValueFormatRegistry(IEnumerable<IValueFormatProvider> providers)
    {
        foreach (var format in providers.SelectMany(provider => provider.GetFormats()))
        {
            // Indexer assignment rather than Add means a duplicate code overwrites the earlier
            // format instead of throwing.
            _byCode[format.Code] = format;
        }
    }

    public IValueFormat? Find(string code)
        => string.IsNullOrWhiteSpace(code) ? null : _byCode.GetValueOrDefault(code.Trim());

    public string Normalize(string code, string value)
        => Find(code) is { } format ? format.Normalize(value) : value;

    public string? Validate(string code, string value, string label)
        => Find(code)?.Validate(value, label);
}
