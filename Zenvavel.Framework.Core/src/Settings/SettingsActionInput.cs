using System.Text.Json;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>Reads the input object a settings action receives.</summary>
public static class SettingsActionInput
{
    /// <summary>
    /// The trimmed string value of <paramref name="name"/> (matched ignoring case); false when the input is
    /// not an object, the property is absent, not a string, or blank.
    /// </summary>
    public static bool TryReadString(JsonElement input, string name, out string value)
    {
        value = string.Empty;
        if (input.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        foreach (JsonProperty property in input.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(property.Value.GetString()))
            {
                value = property.Value.GetString()!.Trim();
                return true;
            }
        }

        return false;
    }
}
