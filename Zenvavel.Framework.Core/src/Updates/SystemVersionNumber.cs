using System.Globalization;

namespace Zenvavel.Framework.Core.Updates;

/// <summary>Platform version numbers: <c>MAJOR.MINOR[.PATCH[.REVISION]]</c> with an optional <c>-prerelease</c>.</summary>
public static class SystemVersionNumber
{
    /// <summary>
    /// Two to four numeric parts without leading zeros, then optionally <c>-</c> and dot-separated
    /// identifiers of letters, digits and hyphens. Such a version is safe as a folder name.
    /// </summary>
    public static bool IsCanonical(string? version) => TryParse(version, out _, out _);

    /// <summary>
    /// Whether <paramref name="candidate"/> is newer than <paramref name="current"/>. When both are
    /// canonical the numbers decide (a release outranks its own pre-releases); when the running
    /// version is not canonical, the service's own judgement decides for a canonical candidate.
    /// </summary>
    public static bool IsNewer(string? candidate, string? current, bool serviceSaysNewer)
    {
        if (!TryParse(candidate, out var candidateParts, out var candidatePre))
        {
            return false;
        }
        if (!TryParse(current, out var currentParts, out var currentPre))
        {
            return serviceSaysNewer;
        }
        for (var index = 0; index < 4; index++)
        {
            var order = candidateParts[index].CompareTo(currentParts[index]);
            if (order != 0)
            {
                return order > 0;
            }
        }
        return ComparePrerelease(candidatePre, currentPre) > 0;
    }

    private static bool TryParse(string? version, out long[] parts, out string[] prerelease)
    {
        parts = new long[4];
        prerelease = [];
        if (string.IsNullOrEmpty(version))
        {
            return false;
        }
        var dash = version.IndexOf('-');
        var numbers = (dash < 0 ? version : version[..dash]).Split('.');
        if (numbers.Length is < 2 or > 4)
        {
            return false;
        }
        for (var index = 0; index < numbers.Length; index++)
        {
            var text = numbers[index];
            if (text.Length == 0 || !text.All(char.IsAsciiDigit) || (text.Length > 1 && text[0] == '0')
                || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parts[index]))
            {
                return false;
            }
        }
        if (dash < 0)
        {
            return true;
        }
        prerelease = version[(dash + 1)..].Split('.');
        return prerelease.All(identifier => identifier.Length > 0 && identifier.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }

    /// <summary>SemVer precedence: no pre-release ranks highest; numeric identifiers rank below text ones.</summary>
    private static int ComparePrerelease(string[] left, string[] right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            // A release (no identifiers) outranks any pre-release of the same numbers.
            return (left.Length == 0).CompareTo(right.Length == 0);
        }
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var leftNumeric = long.TryParse(left[index], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = long.TryParse(right[index], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            var order = (leftNumeric, rightNumeric) switch
            {
                (true, true) => leftNumber.CompareTo(rightNumber),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(left[index], right[index]),
            };
            if (order != 0)
            {
                return order;
            }
        }
        return left.Length.CompareTo(right.Length);
    }
}
