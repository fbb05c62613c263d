using System.Globalization;

namespace Zenvavel.Framework.Core.Storage;

/// <summary>The decrypted values of one storage provider's settings, keyed by field key (case-insensitive).</summary>
public sealed class StorageProviderSettings(IReadOnlyDictionary<string, string?> values)
{
    private readonly Dictionary<string, string?> _values = new(values, StringComparer.OrdinalIgnoreCase);

    /// <summary>The value as stored, or null when missing or blank.</summary>
    public string? Text(string key)
        => _values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>The value as a whole number, or <paramref name="fallback"/> when missing or not a number.</summary>
    public int Number(string key, int fallback)
        => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : fallback;

    /// <summary>The value as true/false ("true", "on", "1" read as true), or <paramref name="fallback"/> when missing.</summary>
    public bool Flag(string key, bool fallback)
        => Text(key) is { } text
            ? text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("on", StringComparison.OrdinalIgnoreCase) || text == "1"
            : fallback;

    /// <summary>The value; a missing or blank one throws.</summary>
    public string Require(string key)
        => Text(key) ?? throw new InvalidOperationException($"مقدار «{key}» در تنظیمات فضای ذخیره‌سازی وارد نشده است.");
}
