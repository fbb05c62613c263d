using System.Diagnostics.CodeAnalysis;

namespace Zenvavel.Framework.Core.Extensions;

/// <summary>Package ids and versions as the extension repository writes them.</summary>
public static class ExtensionIdentity
{
    /// <summary>Lower-case letters and digits in dot- or hyphen-separated parts, 2 to 100 characters.</summary>
    public static bool IsCanonicalId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length is < 2 or > 100 || !char.IsAsciiLetterLower(id[0]))
        {
            return false;
        }
        var previous = ' ';
        foreach (var c in id)
        {
            var separator = c is '.' or '-' or '_';
            if (!(char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || separator) || (separator && previous is '.' or '-' or '_'))
            {
                return false;
            }
            previous = c;
        }
        return previous is not ('.' or '-' or '_');
    }

    /// <summary>One to four numeric parts, e.g. <c>2</c>, <c>1.2</c> or <c>1.2.3</c>; a leading <c>v</c> is not accepted.</summary>
    public static bool TryParseVersion(string? value, [NotNullWhen(true)] out Version? version)
    {
        version = null;
        return !string.IsNullOrWhiteSpace(value)
            && value.All(c => char.IsAsciiDigit(c) || c == '.')
            && Version.TryParse(value.Contains('.') ? value : value + ".0", out version);
    }

    /// <summary>
    /// A range is one or more comparators joined by spaces or commas, each an operator
    /// (<c>&gt;=</c>, <c>&gt;</c>, <c>&lt;=</c>, <c>&lt;</c>, <c>=</c>) before a version, or a bare version meaning equal.
    /// </summary>
    public static bool IsValidVersionRange(string? range) => TryParseRange(range, out _);

    /// <summary>True when the version meets every comparator in the range; an invalid range or version is not satisfied.</summary>
    public static bool SatisfiesVersionRange(string? range, string? version)
    {
        if (!TryParseRange(range, out var comparators) || !TryParseVersion(Normalize(version), out var actual))
        {
            return false;
        }
        return comparators.All(comparator =>
        {
            var order = Pad(actual).CompareTo(Pad(comparator.Version));
            return comparator.Operator switch
            {
                ">=" => order >= 0,
                ">" => order > 0,
                "<=" => order <= 0,
                "<" => order < 0,
                _ => order == 0,
            };
        });
    }

    private static bool TryParseRange(string? range, out List<(string Operator, Version Version)> comparators)
    {
        comparators = [];
        if (string.IsNullOrWhiteSpace(range))
        {
            return false;
        }
        foreach (var part in range.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var op = part.StartsWith(">=") || part.StartsWith("<=") ? part[..2]
                : part.StartsWith('>') || part.StartsWith('<') || part.StartsWith('=') ? part[..1]
                : "=";
            var text = part.StartsWith(op) ? part[op.Length..] : part;
            if (!TryParseVersion(text, out var version))
            {
                return false;
            }
            comparators.Add((op, version));
        }
        return comparators.Count > 0;
    }

    /// <summary>Drops pre-release and build suffixes, so 2.1.0-rc.1+abc compares as 2.1.0.</summary>
    private static string? Normalize(string? version)
    {
        var end = version?.IndexOfAny(['-', '+']) ?? -1;
        return end > 0 ? version![..end] : version;
    }

    private static Version Pad(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
