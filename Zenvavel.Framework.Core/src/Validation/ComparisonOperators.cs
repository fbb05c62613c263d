namespace Zenvavel.Framework.Core.Validation;

/// <summary>The operators a <see cref="ValueCondition"/> compares with.</summary>
public static class ComparisonOperators
{
    public const string EqualTo = "equals";
    public const string NotEqualTo = "not_equals";
    public const string Contains = "contains";
    public const string Empty = "empty";
    public const string NotEmpty = "not_empty";

    /// <summary>Every known operator.</summary>
    public static IReadOnlySet<string> All { get; } =
        new HashSet<string>([EqualTo, NotEqualTo, Contains, Empty, NotEmpty], StringComparer.Ordinal);

    /// <summary>Whether the operator compares against a value; <see cref="Empty"/> and <see cref="NotEmpty"/> do not.</summary>
    public static bool NeedsValue(string @operator) => @operator is not (Empty or NotEmpty);
}
