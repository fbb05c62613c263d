/*
 * Converts stored form answers to and from a JSON string array and renders them as display text.
 * Join serializes values through the shared JSON context, and Split reads them back. Display
 * chooses its rendering by field type: a file count, a separator-joined list, a fixed label for
 * checkboxes, or a value-over-maximum for ratings. Other types show the stored text as it is.
 */
using System.Globalization;
using System.Text.Json;
using Zenvavel.Framework.Core.Globalization;

namespace Zenvavel.Platform.Features.Forms.Models;

public static class FormFieldValues
{
    private const string DisplaySeparator = "، ";

    public static string Join(IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // The sequence is turned into a list to fit the generated List<string> serializer, so an
        // empty input gives "[]".
        return JsonSerializer.Serialize(values.ToList(), FormsJsonContext.Default.ListString);
    }

    public static IReadOnlyList<string> Split(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return [];
        }

        var trimmed = stored.TrimStart();
        // Only text whose first non-space character is '[' is parsed as JSON, so "red" comes back
        // as the one-item list ["red"].
        if (trimmed.Length == 0 || trimmed[0] != '[')
        {
            return [stored];
        }

        try
        {
            // A JSON null literal deserializes to null, which becomes an empty list here.
            return JsonSerializer.Deserialize(stored, FormsJsonContext.Default.ListString) ?? [];
        }
        catch (JsonException)
        {
            // Text such as "[draft" starts with a bracket but isn't valid JSON, so it is kept
            // whole as one value.
            return [stored];
        }
    }

    public static string Display(FormFieldSchema field, string? stored)
    {
        ArgumentNullException.ThrowIfNull(field);

        if (string.IsNullOrEmpty(stored))
        {
            return string.Empty;
        }

        if (field.Type == "file")
        {
            // Two stored entries give "2" in Persian digits, followed by a fixed label.
            var count = Split(stored).Count;
            return count == 0
                ? string.Empty
                : $"{PersianDate.ToPersianDigits(count.ToString(CultureInfo.InvariantCulture))} فایل";
        }

        if (FormFieldTypes.IsMultiValue(field.Type))
        {
            return string.Join(DisplaySeparator, Split(stored));
        }

        return field.Type switch
        {
            "checkbox" => string.Equals(stored, "true", StringComparison.Ordinal) ? "بله" : "خیر",
            "rating" => RatingDisplay(field, stored),
            _ => stored,
        };
    }

    private static string RatingDisplay(FormFieldSchema field, string stored)
    {
        if (!int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return stored;
        }

        // If the field's Max isn't an integer, the maximum falls back to 5, so a stored "4" shows
        // as "4/5".
        var maximum = int.TryParse(field.Max, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedMax)
            ? parsedMax
            : 5;

        return PersianDate.ToPersianDigits(
            $"{value.ToString(CultureInfo.InvariantCulture)}/{maximum.ToString(CultureInfo.InvariantCulture)}");
    }
}
