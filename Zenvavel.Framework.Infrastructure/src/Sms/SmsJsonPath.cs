using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Finds a value in a payload a provider returns.
///
/// <para>
/// A path is dotted and rooted at the payload: <c>data.status</c>,
/// <c>response.message_id</c>. A segment may end in <c>[n]</c> to take an
/// element of an array — <c>data.to[0]</c>. The <c>$.</c> prefix that JSONPath
/// users naturally type is accepted and ignored, so the same expression works in
/// both.
/// </para>
/// </summary>
internal static class SmsJsonPath
{
    /// <summary>Resolves a path against a payload root; <c>false</c> when it does not exist.</summary>
    public static bool TryRead(JsonElement root, string path, out JsonElement value)
    {
        // Every false return leaves value as the root, so callers must check the result, not the
        // value.
        value = root;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var normalized = path.Trim();
        if (normalized.StartsWith("$.", StringComparison.Ordinal))
        {
            // Only "$." is stripped. "$" alone is the root, and "$foo" is read as a property named
            // "$foo".
            normalized = normalized[2..];
        }
        else if (normalized == "$")
        {
            return true;
        }

        var current = root;
        // Empty segments are dropped, so "a..b" reads as "a.b" and a leading dot is ignored.
        foreach (var segment in normalized.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = segment;
            var indexAt = name.IndexOf('[', StringComparison.Ordinal);
            var indexes = new List<int>();
            if (indexAt >= 0)
            {
                // For example, "to[0][2]" gives the name "to" and the indexes 0 then 2, applied in
                // order. A bare "[0]" segment has no name and indexes the current element.
                var brackets = name[indexAt..];
                name = name[..indexAt];
                foreach (var raw in brackets.Split('[', StringSplitOptions.RemoveEmptyEntries))
                {
                    // TrimEnd removes the closing bracket. Anything non-numeric, such as "[x]",
                    // makes the whole path missing.
                    if (!int.TryParse(raw.TrimEnd(']'), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
                    {
                        return false;
                    }

                    indexes.Add(index);
                }
            }

            if (name.Length > 0)
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out current))
                {
                    return false;
                }
            }

            foreach (var index in indexes)
            {
                // A negative or out-of-range index counts as missing instead of throwing.
                if (current.ValueKind != JsonValueKind.Array || index < 0 || index >= current.GetArrayLength())
                {
                    return false;
                }
                current = current[index];
            }
        }

        value = current;
        return true;
    }

    /// <summary>The value at a path as text; <c>null</c> when missing or null.</summary>
    public static string? ReadString(JsonElement root, string path) =>
        TryRead(root, path, out var value) ? AsString(value) : null;

    /// <summary>
    /// A number either as JSON sent it or as a string: providers that wrap their
    /// payload in text still mean <c>"0.00"</c> as a charge, not as a label.
    /// </summary>
    public static decimal? ReadDecimal(JsonElement root, string path)
    {
        if (!TryRead(root, path, out var value))
        {
            return null;
        }

        return value.ValueKind switch
        {
            JsonValueKind.Number when value.TryGetDecimal(out var number) => number,
            JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>A value as text; nulls give <c>null</c> and containers their raw JSON.</summary>
    public static string? AsString(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        // An object or an array where a scalar was asked for: handing over the raw JSON
        // lets the caller read it instead of finding nothing.
        _ => value.GetRawText()
    };
}
