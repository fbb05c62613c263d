namespace Zenvavel.Framework.Core.Validation;

/// <summary>Evaluates a <see cref="ComparisonOperators"/> operator.</summary>
public static class ValueComparison
{
    /// <summary>
    /// Whether <paramref name="actual"/> passes <paramref name="operator"/> against
    /// <paramref name="expected"/>. A missing value compares as empty; values compare ordinally;
    /// an unknown operator never matches.
    /// </summary>
    public static bool Matches(string? @operator, string? actual, string? expected)
    {
        var value = actual ?? string.Empty;
        var other = expected ?? string.Empty;
        return @operator switch
        {
            ComparisonOperators.EqualTo => string.Equals(value, other, StringComparison.Ordinal),
            ComparisonOperators.NotEqualTo => !string.Equals(value, other, StringComparison.Ordinal),
            ComparisonOperators.Contains => value.Contains(other, StringComparison.Ordinal),
            ComparisonOperators.Empty => value.Length == 0,
            ComparisonOperators.NotEmpty => value.Length > 0,
            _ => false
        };
    }
}
