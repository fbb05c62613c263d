namespace Zenvavel.Framework.Core.Settings;

/// <summary>Which storage provider holds uploaded files, upload limits, and each provider's field values.</summary>
public sealed class StorageSettings : ISettings
{
    public static string SettingsKey => "platform.storage";

    public string ActiveProviderId { get; set; } = "local";

    public int MaxUploadSizeMb { get; set; } = 25;

    /// <summary>How long a signed download link stays valid.</summary>
    public int DownloadUrlMinutes { get; set; } = 10;

    /// <summary>
    /// Field values per provider id; secret fields hold their protected form. Provider ids match ignoring case.
    /// </summary>
    public Dictionary<string, Dictionary<string, string?>> Providers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The provider's non-null field values, keyed by field key ignoring case; empty when none are stored.</summary>
    public IReadOnlyDictionary<string, string> ValuesFor(string providerId)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string?>? stored = Providers.FirstOrDefault(entry =>
            string.Equals(entry.Key, providerId, StringComparison.OrdinalIgnoreCase)).Value;
        foreach (var (key, value) in stored ?? [])
        {
            if (value is not null)
            {
                values[key] = value;
            }
        }

        return values;
    }
}
