/*
 * Parses a compatibility range string and tests a Version against it, reporting syntax and match
 * separately. TryEvaluate does both at once: its return value says whether the range parses, and
 * its out value says whether the version falls inside. Satisfies treats an unparseable range as
 * false. IsValid evaluates against 0.0.0 only to get the parse result.
 */
using System.Globalization;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// Evaluates module compatibility ranges.
///
/// Grammar:
/// - empty or null: any version is accepted;
/// - "1.2.0": minimum inclusive version;
/// - "[1.2.0,2.0.0)": interval with inclusive/exclusive bounds;
/// - "[1.0.0,]": open-ended interval.
/// </summary>
internal static class ModuleVersionRange
{
    /// <summary>True when <paramref name="current"/> satisfies the range.</summary>
    public static bool Satisfies(string? range, Version current)
    {
        if (!TryEvaluate(range, current, out var satisfied))
        {
            return false;
        }

        return satisfied;
    }

    /// <summary>True when <paramref name="range"/> is valid syntax.</summary>
    public static bool IsValid(string? range)
    {
        var current = new Version(0, 0, 0);
        return TryEvaluate(range, current, out _);
    }

    private static bool TryEvaluate(string? range, Version current, out bool satisfied)
    {
        // Starts as true, so a bound that is absent or that passes leaves the result accepted.
        // Each failing bound only sets it to false.
        satisfied = true;
        if (string.IsNullOrWhiteSpace(range))
        {
            return true;
        }

        range = range.Trim();

        // A range that does not open with a bracket is a single inclusive minimum. For example,
        // "1.2.0" accepts 1.2.0 and 1.5.0 but not 1.1.9.
        if (range[0] is not ('(' or '['))
        {
            if (!TryParseVersion(range, out var minimum))
            {
                return false;
            }

            satisfied = current >= minimum;
            return true;
        }

        // An interval needs an opening bracket, at least one character and a closing bracket. "[]"
        // is rejected here.
        if (range.Length < 3 || range[range.Length - 1] is not (')' or ']'))
        {
            return false;
        }

        var lowerInclusive = range[0] == '[';
        var upperInclusive = range[range.Length - 1] == ']';
        ReadOnlySpan<char> inner = range.AsSpan(1, range.Length - 2);
        var comma = inner.IndexOf(',');
        string lower;
        string upper;

        // Without a comma only "[x]" is allowed, and it means exactly x. "[1.2.0]" sets both
        // bounds to 1.2.0, while "(1.2.0)" is invalid.
        if (comma < 0)
        {
            if (!lowerInclusive || !upperInclusive)
            {
                return false;
            }

            lower = upper = inner.Trim().ToString();
        }
        else
        {
            lower = inner[..comma].Trim().ToString();
            upper = inner[(comma + 1)..].Trim().ToString();
        }

        if (lower.Length > 0)
        {
            if (!TryParseVersion(lower, out var minimum))
            {
                return false;
            }

            // A failing bound does not return early, so a malformed upper bound still makes the
            // whole range invalid. For example, "(1.0.0,2.0.0]" with current 1.0.0 fails because
            // the lower bound is exclusive.
            if (current < minimum || (!lowerInclusive && current == minimum))
            {
                satisfied = false;
            }
        }

        if (upper.Length > 0)
        {
            if (!TryParseVersion(upper, out var maximum))
            {
                return false;
            }

            if (current > maximum || (!upperInclusive && current == maximum))
            {
                satisfied = false;
            }
        }

        // A range with neither bound has no valid compatibility meaning.
        return lower.Length > 0 || upper.Length > 0;
    }

    private static bool TryParseVersion(string text, out Version version)
    {
        // A bare major version such as "1" is read as "1.0".
        if (!text.Contains('.', StringComparison.Ordinal))
        {
            text = string.Create(CultureInfo.InvariantCulture, $"{text}.0");
        }

        // Version.TryParse needs at least two components, which is why a bare major number gets
        // ".0" appended. Text such as "1.x" still fails and makes the range invalid.
        return Version.TryParse(text, out version!);
    }
}
