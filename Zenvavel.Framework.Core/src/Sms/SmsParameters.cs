using System.Collections;
using System.Globalization;
using System.Reflection;

namespace Zenvavel.Framework.Core.Sms;

/// <summary>Turns the values a sender has into the named texts a template takes.</summary>
public static class SmsParameters
{
    /// <summary>
    /// The text a value stands for in a message: <c>null</c> gives an empty text, a string stays as
    /// it is, a date gives "yyyy-MM-dd HH:mm" (a date alone "yyyy-MM-dd", a time "HH:mm"), a flag
    /// "true"/"false", an enum its name, and numbers their invariant form ("12.5", never "12,5").
    /// </summary>
    public static string Format(object? value) => value switch
    {
        null => string.Empty,
        string text => text,
        bool flag => flag ? "true" : "false",
        DateTimeOffset moment => moment.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        DateTime moment => moment.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm", CultureInfo.InvariantCulture),
        Enum member => member.ToString(),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Reads parameters given as a list of <see cref="SmsParameterValue"/>, a dictionary keyed by
    /// name, or an object whose public properties are the parameters (<c>new { code, minutes }</c>).
    /// <c>null</c> gives none.
    /// </summary>
    public static IReadOnlyList<SmsParameterValue> From(object? parameters)
    {
        switch (parameters)
        {
            case null:
                return [];
            case IEnumerable<SmsParameterValue> values:
                return [.. values];
            case IDictionary dictionary:
                var entries = new List<SmsParameterValue>(dictionary.Count);
                foreach (DictionaryEntry entry in dictionary)
                {
                    entries.Add(new SmsParameterValue(Format(entry.Key), Format(entry.Value)));
                }

                return entries;
            case IEnumerable<KeyValuePair<string, object?>> pairs:
                return [.. pairs.Select(pair => new SmsParameterValue(pair.Key, Format(pair.Value)))];
            case IEnumerable<KeyValuePair<string, string?>> pairs:
                return [.. pairs.Select(pair => new SmsParameterValue(pair.Key, pair.Value ?? string.Empty))];
        }

        return
        [
            .. parameters.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
                .Select(property => new SmsParameterValue(property.Name, Format(property.GetValue(parameters))))
        ];
    }

    /// <summary>
    /// Puts values in the order the template declares its parameters, matching names without regard
    /// to case and giving each the declared name; the first value of a name wins. A declared
    /// parameter without a value is left out, and values the template does not declare follow in
    /// their own order.
    /// </summary>
    public static IReadOnlyList<SmsParameterValue> Order(IReadOnlyList<SmsParameterValue> values, SmsTemplateDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(descriptor);

        var ordered = new List<SmsParameterValue>(values.Count);
        var used = new HashSet<SmsParameterValue>(ReferenceEqualityComparer.Instance);
        foreach (var declared in descriptor.Parameters)
        {
            var match = values.FirstOrDefault(value => !used.Contains(value)
                && string.Equals(value.Name, declared.Name, StringComparison.OrdinalIgnoreCase));
            if (match is null)
            {
                continue;
            }

            used.Add(match);
            ordered.Add(match with { Name = declared.Name });
        }

        ordered.AddRange(values.Where(value => !used.Contains(value)
            && !descriptor.Parameters.Any(declared => string.Equals(value.Name, declared.Name, StringComparison.OrdinalIgnoreCase))));
        return ordered;
    }
}
