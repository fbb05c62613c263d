using System.Globalization;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>A configured gateway's setting values, keyed by field key (case-insensitive), secrets in plain text.</summary>
public sealed class SmsProviderSettings
{
    private readonly Dictionary<string, string?> _values;

    public SmsProviderSettings(IReadOnlyDictionary<string, string?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        _values = new Dictionary<string, string?>(values, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The trimmed value of <paramref name="key"/>; <c>null</c> when missing or blank.</summary>
    public string? Text(string key) =>
        _values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    /// <summary>The value of <paramref name="key"/> as a whole number; <paramref name="fallback"/> when missing or not one.</summary>
    public int Number(string key, int fallback) =>
        int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;
}
